/*
 * Maps rows of the beneficiairies SQLite table to Beneficiairy objects and back, and answers
 * lookups around them. Rows come in through the id constructor or LoadFromReader, which turn empty
 * or zeroed date text into the DateTime(1,1,1) sentinel. getObjectData flattens an object into the
 * column-to-text map that the inherited Save and Create write. A static list caches objects loaded
 * through get, and reset and replace drop or reload them. ToString and GetAutoCompleteRestrictions
 * share a pipe-separated text format, related loanings and sales are read by beneficiary id, and
 * GetWallet asks a remote REST service for the wallet balance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Data.SQLite;
using System.Globalization;
using System.Windows.Forms;
using WpfControls;

namespace Mediatheque.Entity
{
    /// <summary>
    /// Extends Entity, so the inherited Save, Delete and LogicalDelete run against the table
    /// returned by the TableName override below.
    /// </summary>
    public class Beneficiairy : Entity
    {
        /// <summary>
        /// Sent by GetWallet as the scheme of the Authorization header.
        /// </summary>
        private const string walletApiKey = "YOUR_API_KEY";

        /// <summary>
        /// Stored in the jallevia_id column, appended to the wallet URL in GetWallet, and used as
        /// the source of the hash code.
        /// </summary>
        private long jalleviaId;

        /// <summary>
        /// Backticked so it can be pasted straight into SQL text; it hides Entity's empty constant,
        /// and the TableName override returns it.
        /// </summary>
        protected const string tableName = "`beneficiairies`";

        public string firstname { get; set; }

        public string lastname { get; set; }

        public string privateEmail { get; set; }

        /// <summary>
        /// DateTime(1,1,1) means no exit date; ExitDateView then shows "-".
        /// </summary>
        public DateTime exitDate { get; set; }

        public string contractType { get; set; }

        public bool depositCheck { get; set; }

        /// <summary>
        /// A value of 0 means no cheque; CheckNumberView then shows "Pas de chèque".
        /// </summary>
        public long checkNumber { get; set; }

        public DateTime checkDate { get; set; }

        public string matricule { get; set; }

        public bool isActive { get; set; }

        /// <summary>
        /// Soft-delete flag kept as an integer; LogicalDelete writes 1 into this column.
        /// </summary>
        public int delete { get; set; }

        /// <summary>
        /// Selects the pipe-separated ToString format that the autocomplete box displays; GetAll
        /// sets it on every object it loads.
        /// </summary>
        public bool fromAutoComplete = false;

        /// <summary>
        /// Stays -1 until it is set from the wallet_id column.
        /// </summary>
        public long idWallet = -1;

        /// <summary>
        /// Constructeur vide
        /// </summary>
        public Beneficiairy()
        {
        }

        /// <summary>
        /// Construction d'un bénéficiaire à partir de son ID
        /// </summary>
        /// <param name="id">Identifiant</param>
        public Beneficiairy(string id)
        {
            /* Chargement de l'objet */
            var reader = Load(id, tableName, "", "id");

            // DateTime(1,1,1) is the sentinel for an absent date, and the View properties test for
            // it.
            DateTime exitDate = new DateTime(1,1,1);
            DateTime checkDate = new DateTime(1,1,1);
            DateTime date_update = new DateTime(1, 1, 1);

            // If no row matches, every field keeps its default, so Id stays "-1" and Save later
            // treats the object as new.
            if (reader.Read())
            {
                // Empty or zeroed text leaves the sentinel in place; any other value must match
                // yyyy-MM-dd exactly, or ParseExact throws FormatException.
                if(reader["exit_date"].ToString() != null && reader["exit_date"].ToString() != "" && reader["exit_date"].ToString() != "0000-00-00")
                {
                    exitDate = DateTime.ParseExact(reader["exit_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                if (reader["check_date"].ToString() != null && reader["check_date"].ToString() != "" && reader["check_date"].ToString() != "0000-00-00")
                {
                    checkDate = DateTime.ParseExact(reader["check_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }

                // The column holds 1 or 0; any text other than "1" reads as false.
                bool tmpCheckDep = reader["deposit_check"].ToString() == "1";

                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "" && reader["date_update"].ToString() != "0000-00-00")
                {
                    // date_update carries a time part, so it must match yyyy-MM-dd HH:mm:ss
                    // instead of the date-only format.
                    date_update = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }

                // long.Parse and int.Parse throw on empty text, so jallevia_id, check_number,
                // wallet_id and delete must hold numbers. A NULL ws_id arrives as DBNull, not
                // null, so its ToString gives an empty string, which the WsId getter then reports
                // as null.
                this.init(
                    reader["matricule"].ToString(),
                    long.Parse(reader["jallevia_id"].ToString()),
                    reader["firstname"].ToString(),
                    reader["lastname"].ToString(),
                    reader["private_email"].ToString(),
                    exitDate,
                    reader["contract_type"].ToString(),
                    long.Parse(reader["check_number"].ToString()),
                    tmpCheckDep,
                    checkDate,
                    long.Parse(reader["wallet_id"].ToString()),
                    int.Parse(reader["delete"].ToString()),
                    date_update,
                    reader["is_active"].ToString() == "1",
                    this.fromAutoComplete,
                    reader["id"].ToString(),
                    reader["ws_id"] != null ? reader["ws_id"].ToString() : null
                );
            }
            // Closes the reader opened by Load; the object keeps no reference to it.
            reader.Close();
        }

        /// <summary>
        /// Construction d'un bénéficiaire sans les informations de chèque
        /// </summary>
        private Beneficiairy(string matricule, long jalleviaId, string firstname, string lastname, string privateEmail, DateTime exitDate, string contractType, long idWallet, int delete, DateTime lastUpdate, bool isActive, bool fromAutoComplete)
        {
            // Cheque fields get their empty values (number 0, no deposit, sentinel date), and Id
            // stays "-1".
            this.init(matricule, jalleviaId, firstname, lastname, privateEmail, exitDate, contractType, 0, false, new DateTime(1, 1, 1), idWallet, delete, lastUpdate, isActive, fromAutoComplete);
        }

        private Beneficiairy(string matricule, long jalleviaId, string firstname, string lastname, string privateEmail, DateTime exitDate, string contractType, long checkNumber, bool depositCheck, DateTime checkDate, long idWallet, int delete, DateTime lastUpdate, bool isActive, bool fromAutoComplete, string id = "-1")
        {
            this.init(matricule, jalleviaId, firstname, lastname, privateEmail, exitDate, contractType, checkNumber, depositCheck, checkDate, idWallet, delete, lastUpdate, isActive, fromAutoComplete, id);
        }

        /// <summary>
        /// Every constructor routes through this method. Leaving out id keeps "-1", which makes
        /// Save insert the object instead of updating it.
        /// </summary>
        private void init(string matricule, long jalleviaId, string firstname, string lastname, string privateEmail, DateTime exitDate, string contractType, long checkNumber, bool depositCheck, DateTime checkDate, long idWallet, int delete, DateTime lastUpdate, bool isActive, bool fromAutoComplete, string id = "-1", string wsId = null)
        {
            this.wsId = wsId;
            this.id = id;
            this.jalleviaId = jalleviaId;
            this.firstname = firstname;
            this.lastname = lastname;
            this.privateEmail = privateEmail;
            this.exitDate = exitDate;
            this.contractType = contractType;
            this.checkNumber = checkNumber;
            this.depositCheck = depositCheck;
            this.checkDate = checkDate;
            this.matricule = matricule;
            this.idWallet = idWallet;
            this.delete = delete;
            this.dateUpdate = lastUpdate;
            this.isActive = isActive;
            this.fromAutoComplete = fromAutoComplete;
        }

        /// <summary>
        /// Builds the column-to-text map that Entity.Save and Create turn into UPDATE or INSERT
        /// parameters. Sentinel dates come out as 0001-01-01, which the loaders parse back to the
        /// same sentinel. Keys with null values name columns this class does not keep, and because
        /// Save writes every key, an update sets those columns to NULL.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            var dict = new Dictionary<string, string>() {
                {"id", this.Id },
                {"jallevia_id", this.jalleviaId.ToString()},
                {"firstname", this.firstname},
                {"lastname", this.lastname},
                {"private_email", this.privateEmail},
                {"exit_date", this.exitDate.ToString("yyyy-MM-dd")},
                {"contract_type", this.contractType},
                {"deposit_check", this.depositCheck ? "1" : "0"},
                {"check_number", this.checkNumber.ToString()},
                {"check_date", this.checkDate.ToString("yyyy-MM-dd")},
                {"matricule", this.matricule},
                {"wallet_id", this.idWallet.ToString()},
                {"is_active", this.isActive ? "1": "0"},
                {"delete", this.delete.ToString()},
                {"date_update", this.dateUpdateView },
                {"bc", null},
            	{"first_address", null},
            	{"second_address", null},
            	{"zip_code", null},
            	{"city", null},
            	{"pro_phone", null},
            	{"private_phone", null},
            	{"pro_fax", null},
            	{"private_mobile", null},
            	{"pro_email", null},
            	{"contact", null}
            };
            // The service-id columns are added only on request; Save and Create call this without
            // the flag, so they never write these columns.
            if (withWsFields)
            {
                // WsId returns null for an empty id, so an unset id is written as null.
                dict.Add("ws_id", this.WsId);
                dict.Add("agency_ws_id", null);
                dict.Add("service_ws_id", null);
            }

            return dict;
        }

        /* Charge un bénéficiaire à partir du résultat d'un SELECT SQL */
        public static Beneficiairy LoadFromReader(SQLiteDataReader reader)
        {
            // Same parsing rules as the id constructor, but jallevia_id and wallet_id are cast
            // straight to long, so those columns must come back as integers.
            bool tmpCheckDep;
            DateTime exitDate = new DateTime(1, 1, 1);
            DateTime checkDate = new DateTime(1, 1, 1);
            DateTime date_update = new DateTime(1, 1, 1);
            tmpCheckDep = reader["deposit_check"].ToString() == "1";

            if (reader["exit_date"].ToString() != null && reader["exit_date"].ToString() != "0000-00-00" && reader["exit_date"].ToString() != "")
            {
                exitDate = DateTime.ParseExact(reader["exit_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            if (reader["check_date"].ToString() != null && reader["check_date"].ToString() != "" && reader["check_date"].ToString() != "0000-00-00")
            {
                checkDate = DateTime.ParseExact(reader["check_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "" && reader["date_update"].ToString() != "0000-00-00")
            {
                date_update = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            // The object initializer bypasses init, so fromAutoComplete stays false until the
            // caller sets it, as GetAll does.
            return new Beneficiairy()
            {
                matricule = reader["matricule"].ToString(),
                jalleviaId = (long)reader["jallevia_id"],
                firstname = reader["firstname"].ToString(),
                lastname = reader["lastname"].ToString(),
                privateEmail = reader["private_email"].ToString(),
                exitDate = exitDate,
                contractType = reader["contract_type"].ToString(),
                checkNumber = long.Parse(reader["check_number"].ToString()),
                depositCheck = tmpCheckDep,
                checkDate = checkDate,
                idWallet = (long)reader["wallet_id"],
                delete = int.Parse(reader["delete"].ToString()),
                dateUpdate = date_update,
                isActive = reader["is_active"].ToString() == "1",
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
        }

        /* Get All Beneficiairys */
        public static List<Beneficiairy> GetAll(string condition = "", string tableJoin = "", bool fromAutoComplete = false)
        {
            List<Beneficiairy> beneficiairies = new List<Beneficiairy>();
            Beneficiairy u;

            var cmd = dbInstance.getSqlLiteCmd();
            // Rows with an empty or NULL firstname are always left out. tableJoin sits between the
            // table name and WHERE, so it must be a complete JOIN clause.
            cmd.CommandText = "SELECT * FROM `beneficiairies` " + tableJoin + " WHERE firstname != '' AND firstname IS NOT NULL";


            if(condition != "")
            {
                // The fragment is joined with AND; for example, condition "is_active = 1" ends the
                // query with "firstname IS NOT NULL AND is_active = 1".
                cmd.CommandText += " AND " + condition;
            }

            try
            {  
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    u = LoadFromReader(reader);
                    u.fromAutoComplete = fromAutoComplete;
                    beneficiairies.Add(u);
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                // A SQLite error is shown to the user, and the rows read so far are returned, so
                // callers get a possibly shorter list instead of an exception.
                MessageBox.Show(ex.Message);
            }

            return beneficiairies;
        }

        public List<Loaning> GetLoanings(string condition = "")
        {
            List<Loaning> loanings = new List<Loaning>();
            Loaning l;

            var cmd = dbInstance.getSqlLiteCmd();
            // Selects only this beneficiary's loanings whose delete flag is 0, matched on its Id.
            cmd.CommandText = "SELECT * FROM `loanings` WHERE beneficiary_id = @id  AND `delete` = 0";
            cmd.Parameters.Add(new SQLiteParameter("@id", this.Id));

            if (condition != "")
            {
                // The fragment is appended after a space, not after AND, so the caller supplies
                // its own keyword, for example "AND ..." or "ORDER BY ...".
                cmd.CommandText += " " + condition;
            }


            try
            {
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    l = Loaning.LoadFromReader(reader, this);
                    loanings.Add(l);
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                // As in GetAll, errors go to a message box and the list read so far is returned.
                MessageBox.Show(ex.Message);
            }
            return loanings;
        }

        public List<Sale> GetSales(string condition = "")
        {
            List<Sale> sales = new List<Sale>();
            Sale s;

            var cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `sales` WHERE `beneficiary_id` = @id  AND `delete` = 0";
            cmd.Parameters.Add(new SQLiteParameter("@id", this.Id));

            if (condition != "")
            {
                // Same rule as GetLoanings: the fragment follows a space, so it must start with
                // its own keyword.
                cmd.CommandText += " " + condition;
            }

            try
            {
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    s = Sale.LoadFromReader(reader);
                    sales.Add(s);
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }
            return sales;
        }

        /// <summary>
        /// Public access to the private field; GetHashCode reads through this property.
        /// </summary>
        public long JalleviaId { get => jalleviaId; set => jalleviaId = value; }
        public String ExitDateView
        {
            get
            {
                // The sentinel date shows as "-", and any other date as day/month/year.
                if (!exitDate.Equals(new DateTime(1, 1, 1, 0, 0, 0)))
                {
                    return exitDate.ToString("dd/MM/yyyy");
                } else
                {
                    return "-";
                }
            }
            // The setter is empty, so the shown value is always computed from exitDate.
            private set
            {

            }
        }

        public String DepositCheckView
        {
            get
            {
                if (!depositCheck)
                {
                    return "Non";
                } else
                {
                    return "Oui";
                }
            }
            private set
            {

            }
        }

        /// <summary>
        /// Display text derived from checkNumber, with 0 read as "no cheque".
        /// </summary>
        public String CheckNumberView
        {
            get
            {
                if (checkNumber != 0)
                {
                    return checkNumber.ToString();
                } else
                {
                    return "Pas de chèque";
                }
            }
            private set
            {

            }
        }

        override
        public String ToString()
        {
            // Autocomplete entries read "matricule | lastname | firstname", or "lastname |
            // firstname" when there is no matricule. GetAutoCompleteRestrictions splits this text
            // on '|' to filter, and every other use gets "lastname firstname".
            if(fromAutoComplete)
            {
                if(matricule != null && matricule != "")
                {
                    return String.Format("{0} | {1} | {2}", matricule, lastname, firstname);
                } else
                {
                    return String.Format("{0} | {1}", lastname, firstname);
                }
                
            } else
            {
                return String.Format("{0} {1}", lastname, firstname);
            }
            
        }

        /// <summary>
        /// Asks the remote service for the wallet of this jalleviaId; throws when the wallet is
        /// missing, inactive or the call fails.
        /// </summary>
        public async Task<double> GetWallet()
        {
            double wallet = 0.0;
            // Creates a new HttpClient on each call and sets the API key as the Authorization
            // scheme, with no parameter.
            var client = new System.Net.Http.HttpClient();
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(walletApiKey);
            // The base URL comes from the current session's url parameter, and the jalleviaId is
            // appended after /rest/beneficiaire/.
            Parameter url = CurrentSession.getInstance().url;

            var response = await client.GetAsync(url.value + "/rest/beneficiaire/" + this.jalleviaId);
            if (response.IsSuccessStatusCode)
            {
                var responseBeneficiaire = await response.Content.ReadAsStringAsync();
                // The expected shape is Beneficiaire, then Porte-Monnaie, then its Actif and Solde
                // fields.
                Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.Parse(responseBeneficiaire);
                bool isActive = false;
                try
                {
                    // A boolean token turns into the text "True". If any level is missing, the
                    // indexer chain throws, and the catch turns that into the not-found exception.
                    isActive = json["Beneficiaire"]["Porte-Monnaie"]["Actif"].ToString() == "True";
                } catch
                {
                    throw new Exception("Le porte-monnaie du bénéficiaire n'a pas été trouvé.");
                }
                
                if (!isActive)
                {
                    throw new Exception("Le porte-monnaie du bénéficiaire n'est pas actif.");
                } else
                {
                    try
                    {
                        // en-GB reads a dot as the decimal separator, so "12.50" gives 12.5. A
                        // missing or unreadable balance falls back to 0.0 instead of throwing.
                        wallet = Double.Parse(json["Beneficiaire"]["Porte-Monnaie"]["Solde"].ToString(), CultureInfo.CreateSpecificCulture("en-GB"));
                    } catch
                    {
                        wallet = 0.0;
                    }
                    return wallet;
                }
                
            }
            else if(response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // A 404 becomes a WebException with CacheEntryNotFound, which tells it apart from
                // other failures; those get UnknownError.
                throw new System.Net.WebException("Le porte-monnaie du bénéficiaire n'a pas été trouvé.", WebExceptionStatus.CacheEntryNotFound);
            }
            else
            {
                throw new System.Net.WebException("Une erreur inconnue est survenue lors de la récupération du porte-monnaie.", WebExceptionStatus.UnknownError);
            }
        }

        /// <summary>
        /// Process-wide cache shared by get, reset and replace.
        /// </summary>
        static List<Beneficiairy> all = new List<Beneficiairy> ();

        public static List<String> GetContractsType()
        {
            List<String> contractsType =  new List<String>();

            var cmd = dbInstance.getSqlLiteCmd();
            // Returns each non-empty contract type once. There is no try/catch here, so SQLite
            // errors reach the caller.
            cmd.CommandText = "SELECT DISTINCT contract_type FROM `beneficiairies` WHERE contract_type != ''";
            var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                contractsType.Add(reader["contract_type"].ToString());
            }
            reader.Close();

            return contractsType;
        }

        public String CheckDateView
        {
            get
            {
                // The sentinel date shows as an empty date mask instead of a value.
                if (!checkDate.Equals(new DateTime(1, 1, 1, 0, 0, 0)))
                {
                    return checkDate.ToString("dd/MM/yyyy");
                }
                else
                {
                    return "__/__/____";
                }
            }
            private set
            {

            }
        }

        /// <summary>
        /// Entity's Save, Create, Delete and LogicalDelete read this property, not the constant, to
        /// choose the table.
        /// </summary>
        public override string TableName
        {
            get
            {
                return tableName;
            }
        }

        /// <summary>
        /// Beneficiaries never report themselves as deletable, which also makes CanDeleteView false
        /// whatever the session's rights.
        /// </summary>
        public override bool CanDelete()
        {
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The type check is exact, so an instance of a derived type never equals a
            // Beneficiairy.
            if (obj.GetType() != typeof(Beneficiairy)) return false;
            return Equals((Beneficiairy)obj);
        }

        public bool Equals(Beneficiairy other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Equality goes by Id, while GetHashCode uses JalleviaId, so two equal objects with
            // different JalleviaId hash differently.
            return other.Id == Id;
        }

        public override int GetHashCode()
        {
            // The cast keeps only the low 32 bits of JalleviaId.
            return (int)JalleviaId;
        }

        public static Beneficiairy get(string id)
        {
            // Linear search of the cache by id, where the first match wins.
            Beneficiairy b = all.Where(o => o.id == id).ElementAtOrDefault(0);
            // "-1" is the id of an unsaved object and is never loaded, so a cache miss for it
            // returns null. Any other miss loads from the database and caches the result, even
            // when no row matched and the new object's Id is "-1".
            if(id != "-1" && b == null)
            {
                b = new Beneficiairy(id.ToString());
                all.Add(b);
            }
            return b;
        }

        public static void reset()
        {
            Beneficiairy.all = new List<Beneficiairy>();
        }

        public static void replace(string id)
        {
            // Nothing happens when the id is not already cached.
            Beneficiairy b = all.Where(o => o.id == id).ElementAtOrDefault(0);
            if (b != null)
            {
                b = new Beneficiairy(id);
                // The fresh object is not in the list, but Remove compares through the Id-based
                // Equals override, so it removes the cached entry with the same Id before the new
                // copy is added.
                all.Remove(b);
                all.Add(b);
            }
        }

        /// <summary>
        /// Narrows benefRes to the beneficiaries that match the text of the autocomplete's selected
        /// item; with no selection, the list comes back unchanged.
        /// </summary>
        public static List<Beneficiairy> GetAutoCompleteRestrictions(AutoCompleteTextBox beneficiairiesAutoComplete, List<Beneficiairy> benefRes = null)
        {
            object selectedItemBeneficiairy = beneficiairiesAutoComplete.SelectedItem;

            if (selectedItemBeneficiairy != null && selectedItemBeneficiairy.ToString() != "")
            {
                // For example, "M1 | L | F" splits into three parts, trimmed to M1, L and F, while
                // "L | F" splits into two.
                String[] beneficiairySplit = selectedItemBeneficiairy.ToString().Split('|');

                // Three parts mean the matricule form. Each non-empty part filters by exact
                // equality on its own field, one after another.
                if (beneficiairySplit.Count() == 3)
                {
                    if (beneficiairySplit[0].Trim() != "")
                    {
                        benefRes = benefRes.Where(b => b.matricule == beneficiairySplit[0].Trim()).ToList();
                    }
                    if (beneficiairySplit[1].Trim() != "")
                    {
                        benefRes = benefRes.Where(b => b.lastname == beneficiairySplit[1].Trim()).ToList();
                    }
                    if (beneficiairySplit[2].Trim() != "")
                    {
                        benefRes = benefRes.Where(b => b.firstname == beneficiairySplit[2].Trim()).ToList();
                    }
                }
                else
                {
                    // Any other count is read as lastname followed by firstname.
                    if (beneficiairySplit[0].Trim() != "")
                    {
                        benefRes = benefRes.Where(b => b.lastname == beneficiairySplit[0].Trim()).ToList();
                    }
                    if (beneficiairySplit[1].Trim() != "")
                    {
                        benefRes = benefRes.Where(b => b.firstname == beneficiairySplit[1].Trim()).ToList();
                    }
                }
            }

            return benefRes;
        }
    }
}
