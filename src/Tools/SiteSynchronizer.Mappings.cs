/*
 * Fills the synchronizer's shared static lookup tables once, when the static constructor runs
 * before the class is first used. At the same time it fetches the local database instance and the
 * current session instance. Entity types are grouped under four controller names, and each group
 * holds a single dictionary. That dictionary maps an entity Type to its table name and the ordered
 * field names listed for that table. Two flat dictionaries sit beside it: one from singular names
 * to local table names, and one renaming the few local tables whose service name is spelled
 * differently. Every map is built with collection initializers, so a duplicate key anywhere throws
 * during type initialization and leaves the whole class unusable.
 */
using System;
using System.Collections.Generic;
using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Mediatheque.Tools{
    partial class SiteSynchronizer
    {
        /// <summary>
        /// Initialisation des differents dictionnaires
        /// </summary>
        static SiteSynchronizer()
        {
            // initialisation de la connection locale
            local = ConnectionSQLite.getDbInstance();

            // initialisation de la session courante (donnees utilisateur utiles)
            session = CurrentSession.getInstance();
            
            // Paires des noms de classe et tables sqlite a synchroniser
            tablesName = new Dictionary<string, string>()
            {
                {"agency","agencies"},
                {"beneficiary","beneficiairies"},
                {"category","categories"},
                {"copy","copies"},
                {"free_reason","reasons_free"},
                {"delay_reason","reasons_delay"},
                {"penalty_duration_type","duration_types"},
                {"reference_price","references_prices"},
                {"status","statuses"},
                {"linked_reference","references"}
            };

            // Paires des noms de table sqlite - ws correspondant
            sqliteTablesToWs = new Dictionary<string, string>()
            {
                {"beneficiairies","beneficiaries"},
                {"profile_rights","profiles_rights"}
            };

            // tables du site en sqlite que je veux synchroniser, avec le nom de leur controller associe (dont des referencements)
            wsControllers = new Dictionary<string, List<Dictionary<Type, Dictionary<string, string[]>>>>()
            {
                {
                    "various_data", new List<Dictionary<Type, Dictionary<string, string[]>>>()
                    {
                        new Dictionary<Type, Dictionary<string, string[]>>()
                        {
                            {
                                // Like every group here, various_data holds a list with one
                                // dictionary, so a new entity for this controller goes in as
                                // another Type key inside that dictionary, not as a second list
                                // item. Site maps to the table sites with three fields. No
                                // tablesName key gives sites, although the copies list refers to
                                // it through site_id.
                                typeof(Site), new Dictionary<string, string[]>
                                {
                                    { "sites", new string[] {
                                            "enabled", // is_active
                                            "name",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // ReasonDelay and FreeLoaningReason list the same four fields in
                                // the same order: name, code_reason, enabled and delete. They
                                // differ only in table name. Both table names are also values in
                                // tablesName, under the keys delay_reason and free_reason. Those
                                // keys match delay_reason_id and free_reason_id in the loanings
                                // list once the _id suffix is dropped.
                                typeof(ReasonDelay), new Dictionary<string, string[]>
                                {
                                    { "reasons_delay" , new string[] {
                                            "name",
                                            "code_reason",
                                            "enabled", // is_enabled
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // FreeLoaningReason maps to reasons_free. The loanings and
                                // reservations lists both carry free_reason_id, and
                                // tablesName["free_reason"] holds this same string. Changing the
                                // table name here without changing that value leaves the two maps
                                // naming different tables.
                                typeof(FreeLoaningReason), new Dictionary<string, string[]>
                                {
                                    { "reasons_free" , new string[] {
                                            "name",
                                            "code_reason",
                                            "enabled", // is_enabled
                                            "delete" // deleted
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                {
                    "users", new List<Dictionary<Type, Dictionary<string, string[]>>>()
                    {
                        new Dictionary<Type, Dictionary<string, string[]>>()
                        {
                            {
                                // The users group opens with Agency, which has just a name besides
                                // the delete flag. Its table agencies is also the value of
                                // tablesName["agency"]. The services and beneficiairies lists both
                                // carry agency_id, so dropping the suffix from agency_id gives the
                                // agency key and, through it, agencies.
                                typeof(Agency), new Dictionary<string, string[]>
                                {
                                    { "agencies", new string[] {
                                            "name",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // Service links to an agency through agency_id and is named in
                                // turn by service_id in the beneficiairies list. There is no
                                // tablesName key for service, so the services table name appears
                                // only here.
                                typeof(Service), new Dictionary<string, string[]>
                                {
                                    { "services" , new string[] {
                                            "agency_id",
                                            "name",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // The key is spelled "beneficiairies" on purpose, to match
                                // tablesName["beneficiary"] and the local table name.
                                // sqliteTablesToWs turns it into "beneficiaries" for the service.
                                // If any of the three spellings changes alone, the name lookup
                                // breaks. The trailing notes on fields such as jallevia_id give the
                                // other name for that field and are not sent.
                                typeof(Beneficiairy), new Dictionary<string, string[]>
                                {
                                    { "beneficiairies" , new string[] {
                                            "jallevia_id", //id_jallevia
                                            "matricule",
                                            "firstname",
                                            "lastname",
                                            "private_email",
                                            "exit_date",
                                            "contract_type",
                                            "deposit_check",
                                            "check_number",
                                            "check_date",
                                            "wallet_id",
                                            "is_active",
                                            "service_id",
                                            "agency_id",
                                            "BC",
                                            "first_address",
                                            "second_address",
                                            "zip_code",
                                            "city",
                                            "pro_phone",
                                            "pro_fax",
                                            "private_phone",
                                            "private_mobile",
                                            "contact",
                                            "pro_email",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // Right refers to its group by group_code, not by an id field, and
                                // the trailing note gives rightGroup as its other name.
                                // RightGroup, listed next, has a code field of its own. The table
                                // name rights has no entry in sqliteTablesToWs, so no rename
                                // applies to it.
                                typeof(Right), new Dictionary<string, string[]>
                                {
                                    { "rights", new string[] {
                                            "name",
                                            "code",
                                            "group_code", // rightGroup
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // The table name here is group_rights, with its words in the
                                // reverse order of the Type name RightGroup. Any lookup by table
                                // has to use group_rights as written, and sqliteTablesToWs holds
                                // no entry that changes it.
                                typeof(RightGroup), new Dictionary<string, string[]>
                                {
                                    { "group_rights", new string[] {
                                            "name",
                                            "code",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // Profiles, like users and beneficiairies, carry a jallevia_id.
                                typeof(Profile), new Dictionary<string, string[]>
                                {
                                    { "profiles" , new string[] {
                                            "jallevia_id", //id_jallevia
                                            "name",
                                            "enabled",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // ProfileRight is a link table with only profile_id and right_id
                                // besides delete. Its name profile_rights is one of the two keys
                                // in sqliteTablesToWs, which gives profiles_rights for the
                                // service. Renaming this string without changing that key would
                                // leave the table with no translation.
                                typeof(ProfileRight), new Dictionary<string, string[]>
                                {
                                    { "profile_rights", new string[] {
                                            "profile_id",
                                            "right_id",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // User points to a profile through profile_id and to a beneficiary
                                // through beneficiary_id. The password field sits in the same flat
                                // list as the other fields. beneficiary_id matches the tablesName
                                // key beneficiary, which gives the local spelling beneficiairies.
                                typeof(User), new Dictionary<string, string[]>
                                {
                                    { "users" , new string[] {
                                            "jallevia_id", //id_jallevia
                                            "login",
                                            "password",
                                            "profile_id",
                                            "enabled",
                                            "beneficiary_id",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                {
                    "references", new List<Dictionary<Type, Dictionary<string, string[]>>>()
                    {
                        new Dictionary<Type, Dictionary<string, string[]>>()
                        {
                            {
                                // The references group opens with Supplier. Like Medium,
                                // Reference, ReferencePrice and Copy, and like Loaning,
                                // Reservation, Sale and Payment in outs, it carries the four audit
                                // fields created_by, created_at, updated_by and updated_at. delete
                                // is not always last in a list: here enabled follows it, and in
                                // Medium four fields follow it.
                                typeof(Supplier), new Dictionary<string, string[]>
                                {
                                    { "suppliers", new string[] {
                                            "name",
                                            "corresponding", // contact
                                            "phone",
                                            "created_by",
                                            "created_at",
                                            "updated_by",
                                            "updated_at",
                                            "delete", // deleted
                                            "enabled"
                                        }
                                    }
                                }
                            },
                            {
                                // Category is the smallest entry in this group, a name plus
                                // delete. Its table categories is also the value of
                                // tablesName["category"], which matches category_id in the
                                // references list once the suffix is dropped.
                                typeof(Category), new Dictionary<string, string[]>
                                {
                                    { "categories" , new string[] {
                                           "name",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // Medium points to duration types twice, through duration_type_id
                                // and penalty_duration_type_id. The second one matches the
                                // tablesName key penalty_duration_type, which gives
                                // duration_types. The notes after those two fields and after
                                // accounting_code give their other names, such as
                                // account_exploit_code.
                                typeof(Medium), new Dictionary<string, string[]>
                                {
                                    { "mediums" , new string[] {
                                            "name",
                                            "code",
                                            "enabled", // is_enabled
                                            "duration_type_id", // duration_type
                                            "accounting_code", // account_exploit_code
                                            "duration",
                                            "start_day",
                                            "end_day",
                                            "created_by",
                                            "created_at",
                                            "updated_by",
                                            "updated_at",
                                            "delete", // deleted
                                            "max_loaning",
                                            "max_late",
                                            "penalty_duration_type_id", // penalty_duration_type
                                            "penalty_amount"
                                        }
                                    }
                                }
                            },
                            {
                                // A reference can point to another through linked_reference_id,
                                // and tablesName maps linked_reference to references, the table of
                                // this same entry. Medium, category and supplier are named through
                                // medium_id, category_id and supplier_id. The string references is
                                // also the name of this controller group, so the same word names
                                // both a group and a table.
                                typeof(Reference), new Dictionary<string, string[]>
                                {
                                    { "references" , new string[] {
                                            "name",
                                            "description",
                                            "reference",
                                            "created_by",
                                            "created_at",
                                            "updated_by",
                                            "updated_at",
                                            "price",
                                            "medium_id",
                                            "type",
                                            "linked_reference_id",
                                            "category_id",
                                            "check_enabled",
                                            "deposit_check_amount",
                                            "supplier_id",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // ReferenceTag pairs a reference_id with a tag_id and a value,
                                // with no audit fields. No entry in any group here has a tags
                                // table.
                                typeof(ReferenceTag), new Dictionary<string, string[]>
                                {
                                    { "reference_tags" , new string[] {
                                            "reference_id",
                                            "tag_id",
                                            "value",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // The table key references_prices matches
                                // tablesName["reference_price"]. Each row ties an amount to a
                                // reference_id and a duration_type. Unlike the other links in
                                // these lists, duration_type carries no _id suffix.
                                typeof(ReferencePrice), new Dictionary<string, string[]>
                                {
                                    { "references_prices" , new string[] {
                                            "reference_id",
                                            "duration_type",
                                            "amount",
                                            "created_by",
                                            "created_at",
                                            "updated_by",
                                            "updated_at",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // Rating ties a beneficiary_id to a reference_id with a value and
                                // no audit fields. beneficiary_id matches
                                // tablesName["beneficiary"], whose value beneficiairies is the
                                // local spelling that sqliteTablesToWs turns into beneficiaries.
                                typeof(Rating), new Dictionary<string, string[]>
                                {
                                    { "ratings" , new string[] {
                                            "value",
                                            "reference_id",
                                            "beneficiary_id",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // Copy joins a reference, a site and a status by id and holds its
                                // bar_code. status_id matches tablesName["status"], which gives
                                // statuses, a table that has no entry of its own in these groups.
                                // Loanings and sales both point to copies through copy_id, whose
                                // note gives copy_number as the other name.
                                typeof(Copy), new Dictionary<string, string[]>
                                {
                                    { "copies" , new string[] {
                                            "reference_id",
                                            "bar_code",
                                            "site_id",
                                            "status_id",
                                            "created_by",
                                            "created_at",
                                            "updated_by",
                                            "updated_at",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                {
                    "outs", new List<Dictionary<Type, Dictionary<string, string[]>>>()
                    {
                        new Dictionary<Type, Dictionary<string, string[]>>()
                        {
                            {
                                // Loaning lists twenty-three fields. By id it links to a
                                // beneficiary, a copy, a delay reason, a free reason and a
                                // reservation. group_id and unique_number also appear in
                                // Reservation and Sale. The note on reservation_id gives
                                // booking_number as the other name.
                                typeof(Loaning), new Dictionary<string, string[]>
                                {
                                    { "loanings", new string[] {
                                            "beneficiary_id",
                                            "start_date",
                                            "end_date",
                                            "return_date",
                                            "copy_id", //copy_number
                                            "comment",
                                            "duration_number",
                                            "duration_price",
                                            "delay_reason_id",
                                            "delay_comment",
                                            "created_by",
                                            "created_at",
                                            "updated_by",
                                            "updated_at",
                                            "delete", // deleted
                                            "free_reason_id",
                                            "reservation_id", // booking_number
                                            "unique_number",
                                            "deposit_check_amount",
                                            "group_id",
                                            "return_comment",
                                            "reclaim_date",
                                            "expected_return_date"
                                        }
                                    }
                                }
                            },
                            {
                                // LoaningCheck belongs to a loaning through loaning_id and records
                                // a check number and whether it was returned. The deposit amount
                                // itself is kept in the deposit_check_amount field of Loaning.
                                typeof(LoaningCheck), new Dictionary<string, string[]>
                                {
                                    { "loaning_checks" , new string[] {
                                            "loaning_id",
                                            "number",
                                            "returned",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // Reservation names a reference_id and a quantity instead of a
                                // copy_id, unlike Loaning and Sale. Its status is a plain field
                                // with no _id suffix, unlike status_id on copies. It also carries
                                // its own reservation_date, reclaim_date and return_date.
                                typeof(Reservation), new Dictionary<string, string[]>
                                {
                                    { "reservations", new string[] {
                                            "beneficiary_id",
                                            "start_date",
                                            "end_date",
                                            "comment",
                                            "price",
                                            "free_reason_id",
                                            "created_by",
                                            "created_at",
                                            "updated_by",
                                            "updated_at",
                                            "delete", // deleted
                                            "status",
                                            "reference_id",
                                            "unique_number",
                                            "quantity",
                                            "group_id",
                                            "reservation_date",
                                            "deposit_check_amount",
                                            "reclaim_date",
                                            "return_date"
                                        }
                                    }
                                }
                            },
                            {
                                // Sale shares copy_id, quantity, unique_number and group_id with
                                // the other outs entities. It holds a single date where Loaning
                                // and Reservation have a start_date and an end_date. Next to the
                                // audit fields it keeps a comment and a price.
                                typeof(Sale), new Dictionary<string, string[]>
                                {
                                    { "sales" , new string[] {
                                            "beneficiary_id",
                                            "date",
                                            "copy_id", //copy_number
                                            "created_by",
                                            "created_at",
                                            "updated_by",
                                            "updated_at",
                                            "comment",
                                            "price",
                                            "delete", // deleted
                                            "quantity",
                                            "unique_number",
                                            "group_id"
                                        }
                                    }
                                }
                            },
                            {
                                // out_id names a loaning or a reservation: SendToLocal resolves it
                                // in the table that operation_type names.
                                typeof(Operation), new Dictionary<string, string[]>
                                {
                                    { "operations" , new string[] {
                                            "operation_type", // type
                                            "duration_type", // delay_type
                                            "duration_amount", // delay_value
                                            "duration_number",
                                            "out_id",
                                            "delete" // deleted
                                        }
                                    }
                                }
                            },
                            {
                                // Payment closes the last group, and its payment_type note gives
                                // type as the other name. entity and entity_group_id sit beside
                                // the cheque fields, and no tablesName key is entity. When the
                                // initializer ends, all five fields assigned in this constructor
                                // are set.
                                typeof(Payment), new Dictionary<string, string[]>
                                {
                                    { "payments" , new string[] {
                                            "beneficiary_id",
                                            "payment_type", // type
                                            "entity",
                                            "amount",
                                            "registered",
                                            "comment",
                                            "created_by",
                                            "created_at",
                                            "updated_by",
                                            "updated_at",
                                            "delete", // deleted
                                            "cheque_number",
                                            "cheque_tenant",
                                            "cheque_fiscal_residence",
                                            "registering_date",
                                            "cheque_deposit_slip",
                                            "payment_method",
                                            "entity_group_id"
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }
    }
}
