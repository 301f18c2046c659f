/*
 * Generates database script text from Datamodel tables, views, sequences or model differences.
 * Every method returns a string and none takes a connection, so running the output is left to the
 * caller. Method names point to tables, audit tables and triggers, indices, views and seed data.
 */
using System;
using System.Collections.Generic;
using Oblatec.Core.DataAccess.Queries;
using Datamodel = Oblatec.Core.DataAccess.Model.Datamodel;
using Newtonsoft.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Oblatec.Core.DataAccess.Model.CodeGen
{
    public interface IDatamodelCodegenDatabase
    {
        string GenerateTables(IEnumerable<Datamodel.Table> tables);
        string GenerateAuditTables(IEnumerable<Datamodel.Table> tables);
        string GenerateAuditTriggers(IEnumerable<Datamodel.Table> tables);
        /// <summary>
        /// Each tuple pairs two Column objects for one column the caller has found to differ.
        /// </summary>
        string GenerateAlterColumns(List<Tuple<Datamodel.Column, Datamodel.Column>> differentColumns);
        string UpsertSequences(IEnumerable<Datamodel.Table> tables);
        string UpsertSequence(Sequence sequence);
        string TruncateTables(IEnumerable<Datamodel.Table> tables);
        string GenerateMissingColumns(DatamodelDifferences differences);
        string InitializeDatabase(Datamodel model);
        /// <summary>
        /// Unlike the other generators, these two take no model input.
        /// </summary>
        string GenerateUserTables();
        string InsertSeedData();
        string GenerateIndices(IEnumerable<Datamodel.Table> tables);
        string GenerateViews(List<Datamodel.View> views);
        string GenerateTriggers(IEnumerable<Datamodel.Table> tables);
    }
}
