/*
 * Declares the contract for database-specific generators, where each operation returns generated
 * script text as a string and a subclass supplies it for one database. The only shared state is
 * SeedData, a fixed list of rows that subclasses can use when building InsertSeedData.
 */
using Oblatec.Core.DataAccess.Queries;
using System.Collections.Generic;

namespace Oblatec.Core.DataAccess.Model.CodeGen
{
    public abstract class DatamodelCodegenBase : IDatamodelCodegenDatabase
    {
        /// <summary>
        /// One row for Core_Sequence, keyed by "fullTableName" rather than by a column. String
        /// values such as 'BC' already carry their single quotes, while numbers such as nextValue 1
        /// and minDigits 4 are bare.
        /// </summary>
        public List<DynamicEntity> SeedData { get; } = new List<DynamicEntity>
        {
            new DynamicEntity { { "fullTableName", "Core_Sequence" }, { "id", "'Barcode'" }, { "nextValue", 1 }, { "prefix", "'BC'" }, { "minDigits", 4 },
                { "type", "'Barcode'" } }
        };

        public abstract string GenerateAlterColumns(List<System.Tuple<Datamodel.Column, Datamodel.Column>> differentColumns);
        public abstract string GenerateAuditTables(IEnumerable<Datamodel.Table> tables);
        public abstract string GenerateAuditTriggers(IEnumerable<Datamodel.Table> tables);
        public abstract string GenerateIndices(IEnumerable<Datamodel.Table> tables);
        public abstract string GenerateMissingColumns(DatamodelDifferences differences);
        public abstract string GenerateTables(IEnumerable<Datamodel.Table> tables);
        public abstract string GenerateUserTables();
        public abstract string GenerateViews(List<Datamodel.View> views);
        public abstract string InitializeDatabase(Datamodel model);
        public abstract string InsertSeedData();
        public abstract string TruncateTables(IEnumerable<Datamodel.Table> tables);
        public abstract string UpsertSequence(Sequence sequence);
        public abstract string UpsertSequences(IEnumerable<Datamodel.Table> tables);
        public abstract string GenerateTriggers(IEnumerable<Datamodel.Table> tables);
    }
}
