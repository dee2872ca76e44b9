/*
 * Turns rows from four SQLite report queries over references, copies, loans, categories, mediums
 * and beneficiaries into Statistic objects for display. Each static query method builds its SQL
 * text, runs it, creates a fresh Statistic for each row and calls LoadFromReader with a tag naming
 * the query; the tag decides which column aliases are read, and init then stores them all. The
 * *View properties expose those fields read-only, with the loan start date formatted as text.
 * Across the methods, a DateTime equal to year 1, January 1 means "no date given".
 * getDateRestrictionForBeneficiariesLoaning builds the shared loan filter used by the two
 * beneficiary queries. A SQLiteException is shown in a message box, and the rows collected so far
 * are returned.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows;

namespace Mediatheque.Entity
{
    /// <summary>
    /// Permet de générer des statistiques
    /// </summary>

    class Statistic : Entity
    {
        /// <summary>
        /// La date de début pour les statistiques
        /// </summary>

        public DateTime startDate
        {
            get;
            set;
        }

        /// <summary>
        /// La date de fin pour les statistiques
        /// </summary>

        public DateTime endDate
        {
            get;
            set;
        }

        /// <summary>
        /// Date de début du prêt
        /// </summary>

        public DateTime loaningStartDate
        {
            get;
            set;
        }

        /// <summary>
        /// Permet de connaitre le code bar de l'exemplaire
        /// </summary>

        public string copybarcode
        {
            get;
            set;
        }

        /// <summary>
        /// Permet de connaitre le nom de la reference
        /// </summary>

        public string referencename
        {
            get;
            set;
        }

        /// <summary>
        /// Le nom de l'exemplaire
        /// </summary>

        public string copyname
        {
            get;
            set;
        }

        /// <summary>
        /// Nombre de prêt
        /// </summary>

        public int loaningsnumber
        {
            get;
            set;
        }

        /// <summary>
        /// Nom de la catégorie
        /// </summary>

        public string categoryname
        {
            get;
            set;
        }

        /// <summary>
        /// Nom du médium
        /// </summary>

        public string mediumname
        {
            get;
            set;
        }


        /// <summary>
        /// Statut du prêt
        /// </summary>

        public string loaningStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Le bénéficiaire
        /// </summary>

        public Beneficiairy beneficiairy
        {
            get;
            set;
        }

        /// <summary>
        /// Prise en charge du code barre
        /// </summary>

        public string CopyBarCodeView
        {
            // The *View getters only pass fields through for display; none of them reloads data,
            // so they show whatever the last LoadFromReader call stored.
            get { return this.copybarcode; }
        }

        /// <summary>
        /// Prise en charge du nom de la reference
        /// </summary>

        public string ReferenceNameView
        {
            get { return this.referencename; }
        }

        /// <summary>
        /// Prise en charge du nombre de prêt
        /// </summary>

        public int LoaningsNumberView
        {
            get { return this.loaningsnumber; }
        }

        /// <summary>
        /// Prise en charge du nom de la catégorie
        /// </summary>

        public string CategoryNameView
        {
            get { return this.categoryname; }
        }

        /// <summary>
        /// Prise en charge de l'id du bénéficiaire
        /// </summary>

        public string BeneficiairyIdView
        {
            // beneficiairy is set only for rows from getInOrOutMovements, getBeneficiairiesList
            // and getBeneficiairyLoaningList, and only when the beneficiairy column is non-empty;
            // for every other row it stays null.
            get { return this.beneficiairy.Id; }
        }

        /// <summary>
        /// Prise en charge du nom du bénéficiaire
        /// </summary>

        public string BeneficiairyLastNameView
        {
            get { return this.beneficiairy.lastname; }
        }

        /// <summary>
        /// Prise en charge du prenom du bénéficiaire
        /// </summary>

        public string BeneficiairyFirstNameView
        {
            get { return this.beneficiairy.firstname; }
        }

        /// <summary>
        /// Construit la variable nom complet
        /// </summary>

        public string BeneficiairyNameView
        {
            get { return this.beneficiairy.ToString(); }
        }

        /// <summary>
        /// Prise en charge du nom du médium
        /// </summary>

        public string MediumNameView
        {
            get { return this.mediumname; }
        }

        /// <summary>
        /// Prise en charge de la date de début de prêt au format souhaité
        /// </summary>

        public string LoaningStartDateView
        {
            // Rows not loaded by getBeneficiairyLoaningList keep the default loaningStartDate, so
            // they render as 01/01/0001 with a '/' date separator.
            get { return this.loaningStartDate.ToString("dd/MM/yyyy"); }
        }

        /// <summary>
        /// Prise en charge du status
        /// </summary>

        public string StatusView
        {
            get { return this.loaningStatus; }
        }

        /// <summary>
        /// Initialisation des attributs pour une nouvelle instance
        /// </summary>

        private void init(string copybarcode = "", string referencename = "", int loaningsnumber = 0, string category = "", Beneficiairy beneficiairy = null, string id = "", string mediumname = "", DateTime loaningStartDate = new DateTime(), string loaningStatus = "")
        {
            // Every field is overwritten, so init fully defines the row's state; omitted arguments
            // fall back to empty strings, 0, null or the default DateTime.
            this.copybarcode = copybarcode;
            this.referencename = referencename;
            this.loaningsnumber = loaningsnumber;
            this.categoryname = category;
            this.beneficiairy = beneficiairy;
            this.id = id;
            this.mediumname = mediumname;
            this.loaningStartDate = loaningStartDate;
            this.loaningStatus = loaningStatus;
        }

        /// <summary>
        /// Fonction permettant de charger l'ensemble des attributs à partir des retours SQLite
        /// </summary>

        public void LoadFromReader(SQLiteDataReader reader, string from)
        {
            // tout est vide par défaut
            string copybarcode = "";
            // These locals start empty, so any column a tag does not read, or that comes back
            // empty, ends up as "" or 0 or null after init.
            string referencename = "";
            int loaningsnumber = 0;
            string category = "";
            Beneficiairy beneficiairy = null;

            // Each tag must match the method of the same name, because only that query selects the
            // aliases read in its branch. An unrecognised tag reads no column at all.
            switch (from)
            {
                case "getMostOrLessUsedReferences":
                    {
                        // A NULL column comes back as DBNull, whose ToString() is an empty string,
                        // so the empty-string test is what skips NULL values.
                        if (reader["copy_barcode"].ToString() != null && reader["copy_barcode"].ToString() != "")
                        {
                            copybarcode = reader["copy_barcode"].ToString();
                        }

                        if (reader["reference_name"].ToString() != null && reader["reference_name"].ToString() != "")
                        {
                            referencename = reader["reference_name"].ToString();
                        }

                        if (reader["nb"].ToString() != null && reader["nb"].ToString() != "")
                        {
                            // nb is the COUNT from the query, so it parses as a whole number;
                            // copies with no matching loan give 0 here rather than an empty value.
                            loaningsnumber = int.Parse(reader["nb"].ToString());
                        }
                        break;
                    }

                case "getInOrOutMovements":
                    {
                        if (reader["copy_barcode"].ToString() != null && reader["copy_barcode"].ToString() != "")
                        {
                            copybarcode = reader["copy_barcode"].ToString();
                        }

                        if (reader["reference_name"].ToString() != null && reader["reference_name"].ToString() != "")
                        {
                            referencename = reader["reference_name"].ToString();
                        }

                        if (reader["category_name"].ToString() != null && reader["category_name"].ToString() != "")
                        {
                            category = reader["category_name"].ToString();
                        }

                        if (!string.IsNullOrEmpty(reader["beneficiairy"].ToString()))
                        {
                            // The stored beneficiary_id is resolved into a full Beneficiairy
                            // object through Beneficiairy.get.
                            beneficiairy = Beneficiairy.get(reader["beneficiairy"].ToString());
                        }

                        break;
                    }

                case "getBeneficiairiesList":
                    {
                        if (!string.IsNullOrEmpty(reader["beneficiairy"].ToString()))
                        {
                            beneficiairy = Beneficiairy.get(reader["beneficiairy"].ToString());
                        }

                        if (reader["nb"].ToString() != null && reader["nb"].ToString() != "")
                        {
                            loaningsnumber = int.Parse(reader["nb"].ToString());
                        }
                        break;
                    }

                case "getBeneficiairyLoaningList":
                    {
                        if (!string.IsNullOrEmpty(reader["beneficiairy"].ToString()))
                        {
                            beneficiairy = Beneficiairy.get(reader["beneficiairy"].ToString());
                        }

                        if (reader["copy_barcode"].ToString() != null && reader["copy_barcode"].ToString() != "")
                        {
                            copybarcode = reader["copy_barcode"].ToString();
                        }

                        if (reader["reference_name"].ToString() != null && reader["reference_name"].ToString() != "")
                        {
                            referencename = reader["reference_name"].ToString();
                        }

                        if (reader["medium_name"].ToString() != null && reader["medium_name"].ToString() != "")
                        {
                            // mediumname, loaningStartDate and loaningStatus have no local copies
                            // in this method, so these assignments write straight to the
                            // instance's properties.
                            mediumname = reader["medium_name"].ToString();
                        }

                        if (reader["start_date"].ToString() != null && reader["start_date"].ToString() != "")
                        {
                            // The value goes through its string form, so Convert.ToDateTime parses
                            // it with the current culture's rules.
                            loaningStartDate = Convert.ToDateTime(reader["start_date"].ToString());
                        }

                        if (reader["loaning_status"].ToString() != null && reader["loaning_status"].ToString() != "")
                        {
                            // The value is one of 'Annulé', 'Terminé' or 'En cours', computed by
                            // the CASE expression in getBeneficiairyLoaningList.
                            loaningStatus = reader["loaning_status"].ToString();
                        }
                        break;
                    }
            }

            // id, mediumname, loaningStartDate and loaningStatus name this instance's own members,
            // so init writes their current values back unchanged. The other five come from the
            // locals and are reset whenever this tag did not read them.
            this.init(copybarcode, referencename, loaningsnumber, category, beneficiairy, id, mediumname, loaningStartDate, loaningStatus);
        }

        /// <summary>
        /// Récupère les données pour des statistiques sur les références les plus ou moins empruntées
        /// </summary>

        public static List<Statistic> getMostOrLessUsedReferences(string order, int limit_number, DateTime startDateP, DateTime endDateP, Category category)
        {
            List<Statistic> list = new List<Statistic>();

            string dateCondition = "";
            string conditionAdd = "";
            // The default DateTime means "no bound". For example, a start date with a default end
            // date adds only the ">=" condition, so every loan from that day onward is counted.
            if (startDateP != new DateTime(1, 1, 1))
            {
                // The date filter sits in the LEFT JOIN's ON clause rather than in WHERE. Copies
                // with no loan in the range are therefore still listed, with a count of 0.
                dateCondition += " AND `loanings`.`start_date` >= '" + startDateP.ToString("yyyy-MM-dd") + "'";
            }
            if (endDateP != new DateTime(1, 1, 1))
            {
                dateCondition += " AND `loanings`.`start_date` <= '" + endDateP.ToString("yyyy-MM-dd") + "'";
            }

            if(category != null)
            {
                // The category id is bound as a parameter at the @categoryId line below; both
                // steps depend on the same null test.
                conditionAdd += " AND `references`.`category_id` = @categoryId";
            }

            // A null or empty order adds no keyword, so SQLite sorts ascending. "desc" in any
            // letter case, with or without surrounding spaces, gives DESC, and any other text
            // gives ASC. For example, " Desc " becomes DESC and "up" becomes ASC.
            string orderDirection = string.IsNullOrEmpty(order) ? "" : (string.Equals(order.Trim(), "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC");

            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            // The query returns one row per bar code and reference name pair.
            // COUNT(`loanings`.`copy_id`) counts only joined loans, which is how unloaned copies
            // reach 0.
            cmd.CommandText = "SELECT `copies`.`bar_code` AS copy_barcode, `references`.`name` AS reference_name, COUNT(`loanings`.`copy_id`) AS nb FROM `references` " +
                              "JOIN `copies` ON (`copies`.`delete` = 0 AND `copies`.`reference_id` = `references`.`id`) " +
                              "LEFT JOIN `loanings` ON (`loanings`.`delete` = 0 AND `loanings`.`copy_id` = `copies`.`id` " + dateCondition + ") " +
                              "WHERE `references`.`delete` = 0 " + conditionAdd + " GROUP BY `copies`.`bar_code`, `references`.`name` ORDER BY COUNT(`loanings`.`copy_id`) " + orderDirection + "";

            if (category != null)
            {
                cmd.Parameters.AddWithValue("@categoryId", category.Id.ToString());
            }

            // A limit of 0 means no LIMIT clause. Otherwise the clause is appended after ORDER BY,
            // as SQL requires, so for example 5 keeps the first five rows in the chosen order.
            if (limit_number != 0)
            {
                cmd.CommandText += " LIMIT " + limit_number;
            }

            try
            {
                Statistic stat;
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Each row needs a fresh instance, because LoadFromReader keeps whatever id,
                    // mediumname, loaningStartDate and loaningStatus the instance already holds.
                    stat = new Statistic();
                    stat.LoadFromReader(reader, "getMostOrLessUsedReferences");
                    list.Add(stat);
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                // On a query error the message is shown and the method still returns its list,
                // which is empty or holds the rows read before the failure.
                MessageBox.Show(ex.Message);
            }

            return list;
        }

        /// <summary>
        /// Récupère les données pour des statistiques sur les entrées / sorties pour une date donnée
        /// </summary>

        public static List<Statistic> getInOrOutMovements(string mode, DateTime date)
        {
            List<Statistic> list = new List<Statistic>();

            // A default date is replaced by today, so an unset picker reports today's movements.
            if (date == new DateTime(1, 1, 1))
            {
                date = DateTime.Today;
            }

            string dateCondition = "";
            // "in" matches loans returned on the date and "out" matches loans started on it. Any
            // other mode adds no date filter, so every non-deleted loan is listed.
            switch (mode)
            {
                case "in":
                    dateCondition += " AND `loanings`.`return_date` = '" + date.ToString("yyyy-MM-dd") + "'";
                    break;

                case "out":
                    dateCondition += " AND `loanings`.`start_date` = '" + date.ToString("yyyy-MM-dd") + "'";
                    break;
            }

            Statistic stat;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            // The inner JOIN on loans keeps only copies that have a matching loan. The LEFT JOIN
            // on categories keeps references without a live category, which then get an empty
            // category_name.
            cmd.CommandText = "SELECT `copies`.`bar_code` AS copy_barcode, `references`.`name` AS reference_name, `categories`.`name` AS category_name, `loanings`.`beneficiary_id` AS beneficiairy FROM `references` " +
                              "JOIN `copies` ON (`copies`.`delete` = 0 AND `copies`.`reference_id` = `references`.`id`) " +
                              "JOIN `loanings` ON (`loanings`.`delete` = 0 AND `loanings`.`copy_id` = `copies`.`id` " + dateCondition + ") " +
                              "LEFT JOIN `categories` ON (`categories`.`id` = `references`.`category_id` AND `categories`.`delete` = 0) " +
                              "WHERE `references`.`delete` = 0 ORDER BY `copies`.`bar_code`";
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    stat = new Statistic();
                    stat.LoadFromReader(reader, "getInOrOutMovements");
                    list.Add(stat);
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }

            return list;
        }

        /// <summary>
        /// Fournit la condition de date pour les statistiques sur les bénéficiaires
        /// </summary>

        private static string getDateRestrictionForBeneficiariesLoaning(DateTime startDate, DateTime endDate, Dictionary<string, bool> modeLoanings)
        {
            string datecondition = "";

            // If neither bound is set, no date filter is applied; the loan state filter applies
            // either way.
            if (startDate != new DateTime(1, 1, 1) || endDate != new DateTime(1, 1, 1))
            {
                // The date clause is wrapped in its own "AND ( ... )", so it joins the caller's ON
                // clause as a single condition.
                datecondition += " AND (";

                if (startDate != new DateTime(1, 1, 1) && endDate != new DateTime(1, 1, 1))
                {
                    // With both bounds set, a loan matches if it overlaps the range: it starts on
                    // or before the end date and ends on or after the start date.
                    datecondition += " (`loanings`.`start_date` <= '" + endDate.ToString("yyyy-MM-dd") + "' AND `loanings`.`end_date` >= '" + startDate.ToString("yyyy-MM-dd") + "')";
                }
                else if (startDate != new DateTime(1, 1, 1))
                {
                    // With only a start date, a loan matches if it began on or after that day,
                    // whatever its end date.
                    datecondition += " (`loanings`.`start_date` >= '" + startDate.ToString("yyyy-MM-dd") + "')";
                }
                else
                {
                    // With only an end date, the loan's end_date rather than its start_date is
                    // compared. A loan ending on or before that day matches.
                    datecondition += " (`loanings`.`end_date` <= '" + endDate.ToString("yyyy-MM-dd") + "')";
                }

                datecondition += ")";
            }

            List<string> loanings = new List<string>();

            // Only keys whose value is true count, and unknown keys are ignored. cancelLoaning
            // matches loans returned on the day they started, nowLoaning matches loans whose
            // return date is still 0001-01-01, and endLoaning matches loans returned on a later
            // day.
            foreach (KeyValuePair<string, bool> entry in modeLoanings)
            {
                if (entry.Value)
                {
                    switch (entry.Key)
                    {
                        case "cancelLoaning":
                            loanings.Add("`loanings`.`return_date` = `loanings`.`start_date`");
                            break;

                        case "nowLoaning":
                            // new DateTime(1, 1, 1) formatted this way gives '0001-01-01', the
                            // value these queries use for "not yet returned".
                            loanings.Add("(`loanings`.`return_date` = '" + new DateTime(1, 1, 1).ToString("yyyy-MM-dd") + "' AND `loanings`.`start_date` != `loanings`.`return_date`)");
                            break;

                        case "endLoaning":
                            loanings.Add("(`loanings`.`return_date` <> '" + new DateTime(1, 1, 1).ToString("yyyy-MM-dd") + "' AND `loanings`.`start_date` != `loanings`.`return_date`)");
                            break;
                    }
                }
            }

            if (loanings.Count > 0)
            {
                // The selected states are combined with OR. For example, cancelLoaning and
                // endLoaning both true give "AND (cancelled OR returned)".
                datecondition += " AND (" + String.Join(" OR ", loanings.ToArray()) + ")";
            }
            else
            {
                // With no state selected, "0=1" makes the loan join match nothing, so the query
                // returns no rows instead of every loan.
                datecondition += " AND (0=1)";
            }

            return datecondition;
        }

        /// <summary>
        /// Récupère les données pour des statistiques sur les bénéficiaires
        /// </summary>

        public static List<Statistic> getBeneficiairiesList(DateTime startDate, DateTime endDate, Dictionary<string, bool> modeLoanings)
        {
            List<Statistic> list = new List<Statistic>();

            // With neither date set, no query runs and the list comes back empty.
            // getBeneficiairyLoaningList has no such check and runs with the state filter alone.
            if (startDate != new DateTime(1, 1, 1) || endDate != new DateTime(1, 1, 1))
            {
                Statistic stat;
                SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
                string datecondition = getDateRestrictionForBeneficiariesLoaning(startDate, endDate, modeLoanings);

                // Rows are grouped by beneficiary_id, and nb counts that beneficiary's loans that
                // pass the date and state filter. Beneficiaries without a matching loan are absent
                // because the loan join is an inner join.
                cmd.CommandText = "SELECT COUNT(`loanings`.`id`) AS nb, `loanings`.`beneficiary_id` AS beneficiairy FROM `references` " +
                                  "JOIN `copies` ON (`copies`.`delete` = 0 AND `copies`.`reference_id` = `references`.`id`) " +
                                  "JOIN `loanings` ON (`loanings`.`delete` = 0 AND `loanings`.`copy_id` = `copies`.`id` " + datecondition + ") " +
                                  "LEFT JOIN `categories` ON (`categories`.`id` = `references`.`category_id` AND `categories`.`delete` = 0) " +
                                  "WHERE `references`.`delete` = 0 GROUP BY `loanings`.`beneficiary_id` ORDER BY `copies`.`bar_code`";

                try
                {
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        stat = new Statistic();
                        stat.LoadFromReader(reader, "getBeneficiairiesList");
                        list.Add(stat);
                    }
                    reader.Close();
                }
                catch (SQLiteException ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            return list;
        }

        /// <summary>
        /// Récupère les données pour des statistiques sur les prêts par bénéficiaire
        /// </summary>

        public static List<Statistic> getBeneficiairyLoaningList(DateTime startDate, DateTime endDate, Dictionary<string, bool> modeLoanings, string loaningBeneficiairy)
        {
            List<Statistic> list = new List<Statistic>();
            Statistic stat;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            // Even when both dates are unset this call still returns the state filter, so loans
            // are restricted by the selected states only.
            string datecondition = getDateRestrictionForBeneficiariesLoaning(startDate, endDate, modeLoanings);
            // The CASE checks "cancelled" first, because a cancelled loan has its return date
            // equal to its start date. Next comes "returned" (the return date is not 0001-01-01),
            // and anything else is "in progress". These three outcomes match the helper's three
            // loan states.
            cmd.CommandText = "SELECT `loanings`.`beneficiary_id` AS beneficiairy, `copies`.`bar_code` AS copy_barcode, `references`.`name` AS reference_name, `mediums`.`name` AS medium_name, `loanings`.`start_date`, " +
                              "(CASE WHEN `loanings`.`start_date` = `loanings`.`return_date` THEN 'Annulé' WHEN `loanings`.`return_date` <> '" + new DateTime(1, 1, 1).ToString("yyyy-MM-dd") + "' AND `loanings`.`start_date` != `loanings`.`return_date` THEN 'Terminé' ELSE 'En cours' END) AS loaning_status FROM `references` " +
                              "JOIN `copies` ON (`copies`.`delete` = 0 AND `copies`.`reference_id` = `references`.`id`) " +
                              "JOIN `loanings` ON (`loanings`.`delete` = 0 AND `loanings`.`copy_id` = `copies`.`id` " + datecondition + ") " +
                              "LEFT JOIN `categories` ON (`categories`.`id` = `references`.`category_id` AND `categories`.`delete` = 0) " +
                              "JOIN `mediums` ON (`mediums`.`id` = `references`.`medium_id`) " +
                              "JOIN `beneficiairies` ON (`beneficiairies`.`id` = `loanings`.`beneficiary_id` AND `beneficiairies`.`id` = @beneficiairyId) " +
                              "WHERE `references`.`delete` = 0 ORDER BY `copies`.`bar_code`";
            // The beneficiary id is bound as a parameter and used in the join on `beneficiairies`,
            // which limits the rows to that one person's loans.
            cmd.Parameters.AddWithValue("@beneficiairyId", loaningBeneficiairy.ToString());
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    stat = new Statistic();
                    stat.LoadFromReader(reader, "getBeneficiairyLoaningList");
                    list.Add(stat);
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }

            return list;
        }
    }
}
