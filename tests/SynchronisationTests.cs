/*
 * Drives the sync import and export under Mono: received rows in JSON go through ExistsInLocal,
 * which maps site ids to local ids, then through SendToLocal, and the tests read the stored rows
 * back with SQL or the entity loaders. PrepareSiteSynchronizer must run before SiteSynchronizer's
 * statics are touched, so Import calls it first. Import takes the field list for the table from
 * wsControllers. Export builds a local row through the entity's string constructor and
 * getObjectData(true). Operation, Payment and Tag write received rows whose references carry site
 * ids, which the import must turn into local ids.
 */
using Mediatheque.Entity;
using Mediatheque.Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Xunit;

namespace Mediatheque.Tests
{
    /// <summary>
    /// The multi-site sync where it runs under Mono: the import of received rows
    /// (SiteSynchronizer.ExistsInLocal and SendToLocal) and the export of local rows, which builds
    /// each entity through its (string id) constructor and getObjectData(true), found by
    /// reflection. syncData, the windows and the Jallevia pulls can't run here (WPF MessageBox,
    /// CurrentSession, MySQL).
    /// </summary>
    public class SynchronisationTests
    {
        public SynchronisationTests()
        {
            // Every test relies on the schema being in place before it inserts rows.
            TestDatabase.Ensure();
        }

        /// <summary>
        /// SiteSynchronizer's static constructor takes CurrentSession.getInstance(), whose
        /// constructor names a WPF MessageBox and can't run under Mono. The import never reads the
        /// session, so a bare one stands in while the static constructor runs, then the singleton
        /// is put back as it was.
        /// </summary>
        private static void PrepareSiteSynchronizer()
        {
            FieldInfo field = typeof(CurrentSession).GetField("session", BindingFlags.NonPublic | BindingFlags.Static);
            object previous = field.GetValue(null);
            // A session that is already set is left alone, and a bare one is made only when none
            // exists.
            if (previous == null)
            {
                // GetUninitializedObject makes an instance without running any constructor, so
                // nothing that names a MessageBox runs.
                field.SetValue(null, FormatterServices.GetUninitializedObject(typeof(CurrentSession)));
            }
            // A class constructor runs at most once per application domain, so later calls only
            // repeat this swap and do nothing else.
            RuntimeHelpers.RunClassConstructor(typeof(SiteSynchronizer).TypeHandle);
            // Putting back the earlier value, which may be null, leaves the singleton as other
            // code expects it.
            field.SetValue(null, previous);
        }

        /// <summary>
        /// Stores received rows of one table the way syncData does: ExistsInLocal maps each site id
        /// to its local id ("" when new), then SendToLocal inserts or updates the row.
        /// </summary>
        private static void Import(Type entity, string tableName, string json)
        {
            PrepareSiteSynchronizer();
            string[] fields = null;
            // Each controller holds groups that map an entity type to its tables' field lists; if
            // several groups name the type, the last one wins.
            foreach (Dictionary<Type, Dictionary<string, string[]>> group in SiteSynchronizer.wsControllers.Values.SelectMany(c => c))
            {
                if (group.ContainsKey(entity))
                {
                    fields = group[entity][tableName];
                }
            }
            MethodInfo existsInLocal = typeof(SiteSynchronizer).GetMethod("ExistsInLocal", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo sendToLocal = typeof(SiteSynchronizer).GetMethod("SendToLocal", BindingFlags.NonPublic | BindingFlags.Static);

            dynamic rows = JsonConvert.DeserializeObject(json);
            // Each received id starts with one entry keyed "" and dated at the rows' update time,
            // for ExistsInLocal to replace with the local id it finds.
            var ids = new Dictionary<string, Dictionary<string, DateTime>>();
            foreach (var row in rows)
            {
                ids.Add(row["id"].ToString(), new Dictionary<string, DateTime>() { { "", new DateTime(2024, 3, 3) } });
            }
            // The date is a lower bound for the lookup, and the fourth argument is passed as null.
            existsInLocal.Invoke(null, new object[] { tableName, new DateTime(2024, 1, 1), ids, null });
            foreach (var row in rows)
            {
                foreach (KeyValuePair<string, DateTime> local in ids[row["id"].ToString()])
                {
                    // The local id goes in external_id, so SendToLocal updates that row, or
                    // inserts a new one when the key is "".
                    row["external_id"] = local.Key;
                    sendToLocal.Invoke(null, new object[] { row, fields, tableName, local.Value });
                }
            }
        }

        private static string Operation(string wsId, string date, string type, string outWsId)
        {
            // out_id carries the site id of the loan or reservation, which the import must turn
            // into the local id; duration_number is 3.
            return "{\"id\": \"" + wsId + "\", \"date_update\": \"" + date + "\", \"operation_type\": \"" + type + "\", \"duration_type\": \"day\", "
                + "\"duration_amount\": \"2.5\", \"duration_number\": \"3\", \"out_id\": \"" + outWsId + "\", \"delete\": \"false\"}";
        }

        private static string Payment(string wsId, string entity, string groupWsId)
        {
            // entity tells which table the site id in entity_group_id belongs to; the amount and
            // flags are sent as strings.
            return "{\"id\": \"" + wsId + "\", \"date_update\": \"03/03/2024 10:00:00\", \"beneficiary_id\": \"\", \"payment_type\": \"wallet\", "
                + "\"entity\": \"" + entity + "\", \"amount\": \"4.5\", \"registered\": \"true\", \"comment\": \"\", \"created_by\": \"\", "
                + "\"created_at\": \"03/03/2024 10:00:00\", \"updated_by\": \"\", \"updated_at\": \"03/03/2024 10:00:00\", \"delete\": \"false\", "
                + "\"cheque_number\": \"\", \"cheque_tenant\": \"\", \"cheque_fiscal_residence\": \"\", \"registering_date\": \"03/03/2024 00:00:00\", "
                + "\"cheque_deposit_slip\": \"\", \"payment_method\": \"wallet\", \"entity_group_id\": \"" + groupWsId + "\"}";
        }

        [Fact]
        public void ReceivedOperationIsStoredWithTheLocalIdOfItsLoaningOrReservation()
        {
            // The local ids differ from the site ids through their "sync-out-" prefix, so a stored
            // out_id shows whether it was mapped.
            string loaningWs = Guid.NewGuid().ToString(), reservationWs = Guid.NewGuid().ToString();
            string loaning = "sync-out-" + loaningWs, reservation = "sync-out-" + reservationWs;
            TestDatabase.Execute("INSERT INTO `loanings` (`id`, `ws_id`) VALUES ('" + loaning + "', '" + loaningWs + "')");
            TestDatabase.Execute("INSERT INTO `reservations` (`id`, `ws_id`) VALUES ('" + reservation + "', '" + reservationWs + "')");
            string onLoaning = Guid.NewGuid().ToString(), onReservation = Guid.NewGuid().ToString();

            // operation_type picks the table that out_id is looked up in: loanings for one row,
            // reservations for the other.
            Import(typeof(Operation), "operations", "[" + Operation(onLoaning, "03/03/2024 10:00:00", "loaning", loaningWs) + ", "
                + Operation(onReservation, "03/03/2024 10:00:00", "reservation", reservationWs) + "]");

            Assert.Equal(loaning, TestDatabase.Scalar("SELECT `out_id` FROM `operations` WHERE `ws_id` = '" + onLoaning + "'"));
            Assert.Equal(reservation, TestDatabase.Scalar("SELECT `out_id` FROM `operations` WHERE `ws_id` = '" + onReservation + "'"));
            // Operation's loader prices the operation by duration_number.
            Assert.Equal(3L, TestDatabase.Scalar("SELECT `duration_number` FROM `operations` WHERE `ws_id` = '" + onLoaning + "'"));

            // A newer version of a stored row goes through the UPDATE branch, which resolves the
            // same way.
            Import(typeof(Operation), "operations", "[" + Operation(onLoaning, "04/03/2024 10:00:00", "reservation", reservationWs) + "]");

            // The newer row switches its type to reservation, so out_id now holds the
            // reservation's local id.
            Assert.Equal(reservation, TestDatabase.Scalar("SELECT `out_id` FROM `operations` WHERE `ws_id` = '" + onLoaning + "'"));
            // The update must not add a second row for the same site id.
            Assert.Equal(1L, TestDatabase.Scalar("SELECT COUNT(*) FROM `operations` WHERE `ws_id` = '" + onLoaning + "'"));
        }

        [Fact]
        public void ReceivedPaymentIsStoredWithTheLocalGroupOfItsLoaningsOrSales()
        {
            // The local ids carry a "sync-group-" prefix, so a stored group id shows whether it
            // was mapped.
            string loaningWs = Guid.NewGuid().ToString(), saleWs = Guid.NewGuid().ToString();
            string loaning = "sync-group-" + loaningWs, sale = "sync-group-" + saleWs;
            TestDatabase.Execute("INSERT INTO `loanings` (`id`, `ws_id`) VALUES ('" + loaning + "', '" + loaningWs + "')");
            TestDatabase.Execute("INSERT INTO `sales` (`id`, `ws_id`) VALUES ('" + sale + "', '" + saleWs + "')");
            string forLoanings = Guid.NewGuid().ToString(), forSales = Guid.NewGuid().ToString();

            // entity decides whether the group id is looked up in loanings or sales.
            Import(typeof(Payment), "payments", "[" + Payment(forLoanings, "loaning", loaningWs) + ", " + Payment(forSales, "sale", saleWs) + "]");

            Assert.Equal(loaning, TestDatabase.Scalar("SELECT `entity_group_id` FROM `payments` WHERE `ws_id` = '" + forLoanings + "'"));
            Assert.Equal(sale, TestDatabase.Scalar("SELECT `entity_group_id` FROM `payments` WHERE `ws_id` = '" + forSales + "'"));
            // registering_date is stored as Payment saves it, so its loader reads it back.
            Assert.Equal(new DateTime(2024, 3, 3), Mediatheque.Entity.Payment.GetAll("`ws_id` = '" + forSales + "'").Single().registeringDate);
        }

        [Fact]
        public void ReceivedCopyAndTagsKeepTheirFixedRows()
        {
            // The reference exists locally under its own id and carries the site id that the
            // received rows point to.
            string reference = "sync-ref-" + Guid.NewGuid(), referenceWs = Guid.NewGuid().ToString();
            TestDatabase.Execute("INSERT INTO `references` (id, name, type, ws_id) VALUES ('" + reference + "', 'Ref', 'Location', '" + referenceWs + "')");
            string copyWs = Guid.NewGuid().ToString();

            // reference_id is a site id to map, while status_id 2 must be stored as received.
            Import(typeof(Copy), "copies", "[{\"id\": \"" + copyWs + "\", \"date_update\": \"03/03/2024 10:00:00\", \"reference_id\": \"" + referenceWs + "\", "
                + "\"bar_code\": \"CB-" + copyWs + "\", \"site_id\": \"\", \"status_id\": \"2\", \"created_by\": \"\", \"created_at\": \"03/03/2024 10:00:00\", "
                + "\"updated_by\": \"\", \"updated_at\": \"03/03/2024 10:00:00\", \"delete\": \"false\"}]");
            // tag_id 1 and 3 must be stored as received, and only reference_id is mapped.
            Import(typeof(ReferenceTag), "reference_tags", "[" + Tag(referenceWs, "1", "Hugo") + ", " + Tag(referenceWs, "3", "Folio") + "]");

            Reference loaded = new Reference(reference);
            // The loader must find both tags under their received ids.
            Assert.Equal(new[] { "1", "3" }, loaded.tags.Keys.Select(t => t.Id).OrderBy(t => t));
            Assert.Equal("2", loaded.copies.Single().status.Id);
        }

        [Fact]
        public void ReceivedCategoryIsSeenByItsReferencesWithoutARestart()
        {
            // Loading a category first fills the category cache before the import, so the test
            // shows that a row added later is still found.
            Category.get("-1");
            string categoryWs = Guid.NewGuid().ToString(), reference = "sync-ref-" + Guid.NewGuid();
            Import(typeof(Category), "categories", "[{\"id\": \"" + categoryWs + "\", \"date_update\": \"03/03/2024 10:00:00\", \"name\": \"Reçue\", \"delete\": \"false\"}]");
            // The import gives the category a local id, read back here by its site id.
            object category = TestDatabase.Scalar("SELECT id FROM `categories` WHERE ws_id = '" + categoryWs + "'");
            TestDatabase.Execute("INSERT INTO `references` (id, name, type, category_id) VALUES ('" + reference + "', 'Ref', 'Location', '" + category + "')");

            Assert.Equal("Reçue", new Reference(reference).category.name);
        }

        private static string Tag(string referenceWsId, string tagId, string value)
        {
            // Each tag gets a fresh GUID as its site id, so repeated imports never update one
            // another.
            return "{\"id\": \"" + Guid.NewGuid() + "\", \"date_update\": \"03/03/2024 10:00:00\", \"reference_id\": \"" + referenceWsId + "\", "
                + "\"tag_id\": \"" + tagId + "\", \"value\": \"" + value + "\", \"delete\": \"false\"}";
        }

        /// <summary>
        /// The export builds each local row as syncData does: (string id) constructor, then
        /// getObjectData(true).
        /// </summary>
        private static Dictionary<string, string> Export(Type entity, string id)
        {
            // The export needs a constructor that takes a single string id, and the test fails if
            // the entity has none.
            ConstructorInfo constructor = entity.GetConstructor(new Type[] { typeof(string) });
            Assert.NotNull(constructor);
            object export = constructor.Invoke(new object[] { id });
            // getObjectData(true) returns the row as strings keyed by column.
            return (Dictionary<string, string>)entity.GetMethod("getObjectData").Invoke(export, new object[] { true });
        }

        [Fact]
        public void LoaningCheckIsExportedThroughItsStringConstructor()
        {
            // The loan itself is not stored here: Loaning(id) reads its checks through a method
            // that names a WPF MessageBox.
            string check = "sync-check-" + Guid.NewGuid();
            // The integer number and the returned flag must come out as text in the export.
            TestDatabase.Execute("INSERT INTO `loaning_checks` (`id`, `loaning_id`, `number`, `returned`, `ws_id`, `date_update`) "
                + "VALUES ('" + check + "', 'sync-check-loaning', 4711, 1, '" + check + "-ws', '2024-03-03 10:00:00')");

            // The check is built from its stored row alone, through the string constructor.
            Dictionary<string, string> data = Export(typeof(LoaningCheck), check);

            Assert.Equal(check, data["id"]);
            Assert.Equal("4711", data["number"]);
            Assert.Equal("1", data["returned"]);
            Assert.Equal(check + "-ws", data["ws_id"]);
        }

        [Fact]
        public void ReservationIsExportedWithItsReservationDate()
        {
            string reservation = "sync-reservation-" + Guid.NewGuid();
            // The other ids need no rows of their own for this export.
            TestDatabase.Execute("INSERT INTO `reservations` (`id`, `beneficiary_id`, `reference_id`, `reservation_date`, `status`, `ws_id`, `date_update`) "
                + "VALUES ('" + reservation + "', 'sync-reservation-benef', 'sync-reservation-ref', '2024-03-02', 'waiting', '" + reservation + "-ws', '2024-03-03 10:00:00')");

            Dictionary<string, string> data = Export(typeof(Reservation), reservation);

            // The reservation date is exported in the same form as it is stored.
            Assert.Equal("2024-03-02", data["reservation_date"]);
            Assert.Equal("waiting", data["status"]);
            Assert.Equal(reservation + "-ws", data["ws_id"]);
        }
    }
}
