/*
 * Reads and writes the rows of Core_Sequence, each holding a prefix, a minimum digit count, an
 * optional type and a next value. GetAll reads through a raw adapter query and returns loose
 * DynamicEntity rows with a derived display pattern. UpsertAsync goes through the EF context and
 * the typed Sequence entity, either creating a row or merging into the stored one.
 */
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Queries;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Oblatec.Modules.Managers
{
    public class SequenceManager
    {
        private readonly IDataAccessManager _dam;

        public SequenceManager(IDataAccessManager dam)
        {
            _dam = dam;
        }

        public List<DynamicEntity> GetAll()
        {
            using (IDatabaseAdapter adapter = _dam.CreateAdapter())
            {
                using IDataReader reader = adapter.ExecuteReader("SELECT id, prefix, minDigits, type FROM Core_Sequence");

                List<DynamicEntity> entities = new List<DynamicEntity>();
                while (reader.Read())
                {
                    DynamicEntity seqEntity = new DynamicEntity
                    {
                        ID = reader.GetString(0),
                        ["prefix"] = reader.GetString(1),
                        ["minDigits"] = reader.GetInt32(2),
                        ["type"] = (reader.IsDBNull(3) ? null : reader.GetString(3)),
                    };
                    // Derives a display pattern of the prefix followed by one 'n' per minimum
                    // digit: prefix "INV-" with minDigits 4 gives "INV-nnnn".
                    seqEntity["pattern"] = seqEntity.Value<string>("prefix") + new string('n', seqEntity.Value<int>("minDigits"));
                    entities.Add(seqEntity);
                }
                return entities;
            }
        }

        public async Task<Sequence> UpsertAsync(Sequence sequence)
        {
            var retSeq = sequence;

            using (var db = _dam.CreateEFContext())
            {
                var existingSequence = await db.Sequences.FindAsync(sequence.ID);

                if (existingSequence == null)
                {
                    // A new sequence sent with no next value starts counting at 1.
                    if (sequence.NextValue == 0)
                        sequence.NextValue = 1;
                    db.Sequences.Add(sequence);
                }
                else
                {
                    // Fields are merged one by one. A zero digit count, or an empty prefix or
                    // type, leaves the stored value alone, so callers can send only what changes.
                    if (sequence.MinDigits != 0)
                        existingSequence.MinDigits = sequence.MinDigits;

                    if (!string.IsNullOrEmpty(sequence.Prefix))
                        existingSequence.Prefix = sequence.Prefix;

                    if (!string.IsNullOrEmpty(sequence.Type))
                        existingSequence.Type = sequence.Type;

                    // The next value only moves forward: a stored 42 with an incoming 10 stays 42,
                    // while an incoming 50 makes it 50.
                    if (existingSequence.NextValue < sequence.NextValue)
                        existingSequence.NextValue = sequence.NextValue;

                    // For updates the tracked stored row is returned, not the argument, so the
                    // caller sees the merged values.
                    retSeq = existingSequence;
                }

                db.SaveChanges();
            }

            return retSeq;
        }
    }
}
