/*
 * Turns a JSON submission into a new request with status Sent, an optional note, a payload
 * collection linked to the request, and one sample per payload entry, then saves them all with one
 * SaveChanges call. Samples that name a plate are placed as wells on a plate created once per
 * plate name within the call, and take their ID from that plate and well; other samples get a
 * generated ID. The returned DataChanges lists only the request and the samples.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Oblatec.Core;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Modules.WFM
{
    public class ServiceSubmitRequest
    {
        readonly IDataAccessManager _dam;
        readonly CurrentUser        _currentUser;

        DataChanges                 changes = new DataChanges();

        public ServiceSubmitRequest(IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor)
        {
            _dam         = dam;
            _currentUser = currentUserAccessor.CurrentUser;
        }

        public object Execute(dynamic json)
        {
            // Reset on every call so the result holds only this call's request and samples, even
            // when one instance runs Execute more than once in a scope.
            changes = new DataChanges();

            JToken body = json;
            var records = new List<object>();

            using (var db = _dam.CreateEFContext())
            {
                // Parse request attributes

                var jsonReq = body["request"];
                // A missing "request" object is the only input checked up front; other missing
                // string fields are read as null.
                if (jsonReq == null)
                    throw new UserMessageException("Invalid JSON - missing 'request'", "");

                // The whole payload, samples included, is also kept on the request as JSON text
                // beside the rows built from it.
                var request = new Request
                {
                    ID          = db.CreateID("RequestID"),
                    InboxID     = jsonReq.Value<string>("inboxID"),
                    Description = jsonReq.Value<string>("description"),
                    Status      = "Sent",
                    Type        = jsonReq.Value<string>("type"),
                    Payload     = body["payload"].ToString(),
                    SentByID    = _currentUser.ID
                };

                records.Add(request);
                changes.AddNew(request);

                // Add the (optional) note

                var noteContent = body.Value<string>("note");
                if (!string.IsNullOrWhiteSpace(noteContent))
                {
                    // The note hangs off the request through SubjectClass and SubjectID; blank or
                    // whitespace-only text adds no note.
                    records.Add(
                       new Note
                       {
                          ID = db.CreateID<Note>(),
                          SubjectClass = "Request",
                          SubjectID = request.ID,
                          Description = "Request Note",
                          Content =noteContent,
                          Type = "RequestNote",
                       });
                }

                // Add the payload collection

                var col = new Collection
                {
                    ID = db.CreateID("CollectionID"),
                    Type   = "RequestPayload",
                    Status = "Completed",
                };
                records.Add(col);

                // Add a link to the payload collection

                var xref = new XRef
                {
                    FromClass = "Request",
                    FromID    = request.ID,
                    ToClass   = "Collection",
                    ToID      = col.ID,
                    Type      = "Payload"
                };
                records.Add(xref);

                // Add the sample records and add each to the collection

                var sortIndex = 0;
                var plates    = new Dictionary<string, Plate>();
                foreach (var sampleJson in body["payload"]["samples"])
                {
                    var format    = "Tube";
                    var rowPos    = 0;
                    var colPos    = 0;

                    Plate plate = null;

                    string entityID;
                    var    plateName = sampleJson.Value<string>("plate");
                    if (!string.IsNullOrWhiteSpace(plateName))
                    {
                        format       = "Well";
                        var location = sampleJson.Value<string>("well");
                        rowPos       = Well.ExtractRow(location);
                        colPos       = Well.ExtractCol(location);

                        // Plates are keyed by name for this call only, so samples naming the same
                        // plate share one new 8 by 12 plate; the same name in a later call creates
                        // another plate.
                        if (!plates.ContainsKey(plateName))
                        {
                            plates[plateName] = new Plate
                            {
                                ID     = db.CreateID("PlateID"),
                                Name   = plateName,
                                NRows  = 8,
                                NCols  = 12,
                                Format = "Plate",
                            };
                            db.Plates.Add(plates[plateName]);
                        }

                        plate    = plates[plateName];
                        // Plate samples get a derived ID: "S", the plate ID without its first
                        // character, then the well as formatted by Well.Format; for a plate ID
                        // P123, every sample on it starts with S123.
                        entityID = "S" + plate.ID.Substring(1) + Well.Format(rowPos, colPos);
                    }
                    else
                    {
                        entityID = db.CreateID("SampleID");
                    }

                    var sample = new Sample
                    {
                        ID          = entityID,
                        ExternalID  = sampleJson.Value<string>("externalID"),
                        Name        = sampleJson.Value<string>("name"),
                        Content     = sampleJson.Value<string>("content"),
                        Type        = sampleJson.Value<string>("type"),
                        Status      = "Initial",
                        UserID      = request.UserID,
                        DepartmentID = request.DepartmentID,
                        Barcode     = sampleJson.Value<string>("barcode"),
                        Description = sampleJson.Value<string>("description"),
                        Format      = format,
                        PosRow      = rowPos,
                        PosCol      = colPos,
                        PlateID     = plate?.ID,
                    };

                    // Defaults apply after reading the JSON: a blank type becomes Other, and a
                    // blank name falls back to the sample ID.
                    if (string.IsNullOrWhiteSpace(sample.Type)) sample.Type = "Other";
                    if (string.IsNullOrWhiteSpace(sample.Name)) sample.Name = sample.ID;

                    changes.AddNew(sample);
                    records.Add(sample);

                    // sortIndex keeps payload order in the collection: the first sample gets 0,
                    // the next 1, and so on.
                    records.Add(
                        new CollItem
                        {
                            CollectionID = col.ID,
                            EntityClass  = "Sample",
                            EntityID     = sample.ID,
                            SortIndex    = sortIndex++
                        });
                }

                // Save all the changes to the database

                db.AddRows(records);
                // Everything is saved in one call: plates added to db.Plates and the rows queued
                // through AddRows.
                db.SaveChanges();
            }
            // Returns the change list, not the saved rows; note, collection, link and item rows
            // are saved but not listed.
            return changes;
        }
    }
}
