/*
 * Imports copies (items) from a grid of rows into references, mediums (supports), categories and
 * copies. The constructor builds the expected column headings: nine fixed columns, then one column
 * per tag of the active mode, then Site, Code-barres and Statut. ExecuteImport reads each row
 * through importColumnsHeadingName, which maps a heading name to a 1-based column position. For
 * each row it validates the values, finds or creates the support and category, resolves the linked
 * item and the type, and builds and saves a Reference. It then creates a Copy when the barcode is
 * new. With simulation on, nothing is saved; planned creations go to importLog, and per-row errors
 * go to errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;


namespace Mediatheque.Entity
{
    /// <summary>
    /// Column layout for copy imports, plus the static import routine that fills the inherited
    /// importLog and errors lists.
    /// </summary>
    class ImportCopies : Import
    {
        public ImportCopies() : base()
        {
            // Column ids are consecutive in list order, starting at 1. With two tags, the nine
            // fixed columns take ids 1 to 9, the tags take 10 and 11, and Site, Code-barres and
            // Statut take 12 to 14.
            int id = 1;
            importColumnsHeading = new List<ImportColumn>(){
                new ImportColumn(id++, "Article", 150, true),
                new ImportColumn(id++, "Description", 110),
                new ImportColumn(id++, "Code référence", 110),
                new ImportColumn(id++, "Prix", 50),
                new ImportColumn(id++, "Support", 140, true),
                new ImportColumn(id++, "Catégorie", 140, true),
                new ImportColumn(id++, "Article lié", 150, true),
                new ImportColumn(id++, "Type", 80),
                new ImportColumn(id++, "Chèque de caution", 90)
            };
            // Reads the non-deleted tags whose mode_id is the brico id when brico is enabled, and
            // the media id otherwise.
            var tagsToDisplay = Entity.Load(currentSession.brico.enabled ? currentSession.brico.Id : currentSession.media.Id, "`tags`", " AND `delete` = 0", "`mode_id`");
            while (tagsToDisplay.Read())
            {
                // Each tag column is headed by the tag's name, which is the key ExecuteImport
                // later uses (tag.name) to find that tag's cell.
                importColumnsHeading.Add(
                    new ImportColumn(id++, tagsToDisplay["name"].ToString(), 150, true)
                );
            }
            // These three columns always come after the tag columns, so their ids shift with the
            // number of tags.
            importColumnsHeading.Add(new ImportColumn(id++, "Site", 75));
            importColumnsHeading.Add(new ImportColumn(id++, "Code-barres", 110));
            importColumnsHeading.Add(new ImportColumn(id++, "Statut", 120));
            // The count covers the fixed columns, the tag columns and the trailing columns, and is
            // taken only after all of them are added.
            importColumnsHeadingNumber = importColumnsHeading.Count();
            // The only values accepted in the Type column; ExecuteImport compares against them
            // exactly.
            typesList = new List<string>() { "Location", "Vente" };
        }

        /// <summary>
        /// Static and driven by shared state: callers must pass simulation as false to write
        /// anything, because the default is a dry run.
        /// </summary>
        public static void ExecuteImport(DataGrid dataToImport, bool simulation = true)
        {
            // Both lists are shared across runs, so they are emptied first and hold only this
            // run's messages.
            importLog.Clear();
            errors.Clear();
            Beneficiairy currentUserBeneficiary = currentSession.userConnected.beneficiary;
            // Tags come from the brico mode when it is enabled, else from the media mode, the same
            // priority the constructor uses.
            List<Tag> tags = null;
            if (currentSession.brico.enabled)
            {
                tags = Tag.GetAll(currentSession.brico.Id);
            }
            else if (currentSession.media.enabled)
            {
                tags = Tag.GetAll(currentSession.media.Id);
            }
            foreach (System.Data.DataRowView row in dataToImport.Items)
            {
                // One timestamp per row, so the support and the copy created from the same row
                // carry identical created and updated times.
                DateTime now = DateTime.Now;
                // Positions in importColumnsHeadingName are 1-based, hence the "- 1" into
                // ItemArray. A column absent from the mapping yields null, while an empty cell
                // yields "".
                string nameValue = importColumnsHeadingName.ContainsKey("Article") ? row.Row.ItemArray[importColumnsHeadingName["Article"] - 1].ToString() : null;
                string descriptionValue = importColumnsHeadingName.ContainsKey("Description") ? row.Row.ItemArray[importColumnsHeadingName["Description"] - 1].ToString() : null;
                string referenceValue = importColumnsHeadingName.ContainsKey("Code référence") ? row.Row.ItemArray[importColumnsHeadingName["Code référence"] - 1].ToString() : null;
                string priceValue = importColumnsHeadingName.ContainsKey("Prix") ? row.Row.ItemArray[importColumnsHeadingName["Prix"] - 1].ToString() : null;
                string supportValue = importColumnsHeadingName.ContainsKey("Support") ? row.Row.ItemArray[importColumnsHeadingName["Support"] - 1].ToString() : null;
                string categoryValue = importColumnsHeadingName.ContainsKey("Catégorie") ? row.Row.ItemArray[importColumnsHeadingName["Catégorie"] - 1].ToString() : null;
                string linkReferenceValue = importColumnsHeadingName.ContainsKey("Article lié") ? row.Row.ItemArray[importColumnsHeadingName["Article lié"] - 1].ToString() : null;
                string typeValue = importColumnsHeadingName.ContainsKey("Type") ? row.Row.ItemArray[importColumnsHeadingName["Type"] - 1].ToString() : null;
                string checkCautionValue = importColumnsHeadingName.ContainsKey("Chèque de caution") ? row.Row.ItemArray[importColumnsHeadingName["Chèque de caution"] - 1].ToString() : null;
                // Every tag gets an entry, with null when its column is absent, and the dictionary
                // is passed whole to the Reference.
                Dictionary<Tag, string> tagsValue = new Dictionary<Tag, string>();
                foreach (Tag tag in tags)
                {
                    tagsValue.Add(tag, importColumnsHeadingName.ContainsKey(tag.name) ? row.Row.ItemArray[importColumnsHeadingName[tag.name] - 1].ToString() : null);
                }
                string siteValue = importColumnsHeadingName.ContainsKey("Site") ? row.Row.ItemArray[importColumnsHeadingName["Site"] - 1].ToString() : null;
                string barecodeValue = importColumnsHeadingName.ContainsKey("Code-barres") ? row.Row.ItemArray[importColumnsHeadingName["Code-barres"] - 1].ToString() : null;
                string statusValue = importColumnsHeadingName.ContainsKey("Statut") ? row.Row.ItemArray[importColumnsHeadingName["Statut"] - 1].ToString() : null;
                // Rows with no article name are skipped without any error or log entry.
                if (nameValue != null && nameValue != "")
                {
                    // Looks up a non-deleted reference with the same name, so the row updates it
                    // instead of creating a duplicate.
                    var existingReferenceData = Entity.Load(nameValue, "`references`", " AND `delete` = 0", "`name`");
                    Reference existingReference = null;
                    Reference reference = null;
                    // The reader must be advanced once before its current row can be loaded.
                    existingReferenceData.Read();
                    if (existingReferenceData.HasRows)
                    {
                        existingReference = Reference.LoadFromReader(existingReferenceData);
                    }
                    // The support is mandatory; continue abandons the rest of this row, including
                    // its copy.
                    if (supportValue == null || supportValue == "")
                    {
                        errors.Add("Le support est obligatoire pour la référence '" + nameValue + "'.");
                        continue;
                    }
                    else
                    {
                        var supportData = Entity.Load(supportValue, "`mediums`", " AND `delete` = 0", "`name`");
                        supportData.Read();
                        Medium medium;
                        Category category;
                        Reference linkReference;
                        if (supportData.HasRows)
                        {
                            medium = Medium.LoadFromReader(supportData);
                        }
                        else
                        {
                            // The duration type with id "2" serves as both the loan and penalty
                            // duration type of a new support, and is read even in simulation.
                            var typeLoan = Entity.Load("2", "`duration_types`", "", "id");
                            typeLoan.Read();
                            DurationType typeDurationLoan = DurationType.LoadFromReader(typeLoan);
                            // In simulation the reference is built with a null medium, since the
                            // support would only exist after a real run.
                            if (simulation)
                            {
                                medium = null;
                                importLog.Add("Le support '" + supportValue + "' sera créé.");
                            }
                            else
                            {
                                // A new support takes the row's price as its penalty amount. The
                                // en-GB culture makes "." the decimal separator, so "12.50" parses
                                // to 12.5.
                                medium = new Medium()
                                {
                                    Name = supportValue,
                                    code = supportValue,
                                    enabled = true,
                                    durationType = typeDurationLoan,
                                    penaltyAmount = string.IsNullOrEmpty(priceValue) ? 0 : double.Parse(priceValue, System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")),
                                    penaltyDurationType = typeDurationLoan,
                                    createdBy = currentUserBeneficiary,
                                    createdAt = now,
                                    updatedBy = currentUserBeneficiary,
                                    updatedAt = now,
                                    accountingCode = Math.Abs(long.Parse("471000")),
                                    duration = 1,
                                    maxLoaning = 99,
                                    maxLate = 99,
                                    startDay = 0,
                                    endDay = 0
                                };
                                medium.Save();
                            }
                        }
                        supportData.Close();
                        // The category is optional: a blank or missing value leaves it null, and
                        // an unknown name is created (or logged in simulation).
                        if (categoryValue != null && categoryValue != "")
                        {
                            var categoryData = Entity.Load(categoryValue, "`categories`", " AND `delete` = 0", "`name`");
                            categoryData.Read();
                            if (categoryData.HasRows)
                            {
                                category = Category.LoadFromReader(categoryData);
                            }
                            else if (simulation)
                            {
                                category = null;
                                importLog.Add("La catégorie '" + categoryValue + "' sera créée.");
                            }
                            else
                            {
                                category = new Category() { Name = categoryValue };
                                category.Save();
                            }
                            categoryData.Close();
                        }
                        else
                        {
                            category = null;
                        }
                        // A blank cell or a missing column means no linked item.
                        if (!string.IsNullOrEmpty(linkReferenceValue))
                        {
                            // Unlike support and category, a linked item is never created; it must
                            // already exist as a non-deleted reference.
                            var linkReferenceData = Entity.Load(linkReferenceValue, "`references`", " AND `delete` = 0", "`name`");
                            linkReferenceData.Read();
                            if (linkReferenceData.HasRows)
                            {
                                linkReference = Reference.LoadFromReader(linkReferenceData);
                            }
                            else
                            {
                                errors.Add("L'article lié '" + linkReferenceValue + "' n'existe pas.");
                                continue;
                            }
                            linkReferenceData.Close();
                        }
                        else
                        {
                            linkReference = null;
                        }
                        // A blank or missing type is accepted as is; any other value must exactly
                        // match an entry of typesList, case included.
                        if (typesList != null && !string.IsNullOrEmpty(typeValue))
                        {
                            // For example, "Vente" passes but "vente" or "Sale" is rejected and
                            // the row is skipped.
                            if (!typesList.Contains(typeValue))
                            {
                                errors.Add("Le type '" + typeValue + "' est inconnu. Seules les valeurs " + string.Join(", ", typesList) + " sont acceptées.");
                                continue;
                            }
                        }
                        // checkCaution is true only for the exact text "oui"; "Oui" or "yes" gives
                        // false. The price uses the same en-GB parsing as the support.
                        reference = new Reference()
                        {
                            name = nameValue,
                            description = descriptionValue,
                            checkCaution = checkCautionValue == "oui",
                            reference = referenceValue,
                            price = string.IsNullOrEmpty(priceValue) ? 0 : double.Parse(priceValue, System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")),
                            medium = medium,
                            linkReference = linkReference,
                            category = category,
                            tags = tagsValue,
                            type = typeValue
                        };
                        // Carrying over the id, image and delete flag makes Save act on the
                        // existing record and keeps values the import has no column for.
                        if (existingReference != null)
                        {
                            reference.Id = existingReference.Id;
                            reference.image = existingReference.image;
                            reference.delete = existingReference.delete;
                        }
                        if (simulation)
                        {
                            // The log says "modifiée" only when an existing reference was found
                            // and its Id is not "-1".
                            importLog.Add("La référence '" + nameValue + "' sera " + (existingReference == null || existingReference.Id == "-1" ? "créée" : "modifiée") + ".");
                        }
                        else
                        {
                            reference.Save();
                        }
                        existingReferenceData.Close();
                        // A copy is handled only when a barcode is given. A barcode already used
                        // by a non-deleted copy leaves that copy untouched, with no log entry.
                        if (barecodeValue != null && barecodeValue != "")
                        {
                            var existingCopy = Entity.Load(barecodeValue, "`copies`", " AND `delete` = 0", "`bar_code`");
                            existingCopy.Read();
                            if (!existingCopy.HasRows)
                            {
                                // The status lookup has no delete filter; an unknown or missing
                                // status is an error that skips the copy. The reference above has
                                // already been saved or logged by then.
                                var statusData = Entity.Load(statusValue, "`statuses`", "", "`name`");
                                statusData.Read();
                                Status status;
                                if (statusData.HasRows)
                                {
                                    status = Status.LoadFromReader(statusData);
                                }
                                else
                                {
                                    errors.Add("Le statut '" + statusValue + "' n'existe pas.");
                                    continue;
                                }
                                statusData.Close();
                                // The site must exist and not be deleted; otherwise the copy is
                                // skipped with an error.
                                var siteData = Entity.Load(siteValue, "`sites`", " AND `delete` = 0", "`name`");
                                siteData.Read();
                                Site site;
                                if (siteData.HasRows)
                                {
                                    site = Site.LoadFromReader(siteData);
                                }
                                else
                                {
                                    errors.Add("Le site '" + siteValue + "' n'existe pas.");
                                    continue;
                                }
                                siteData.Close();
                                if (simulation)
                                {
                                    importLog.Add("L'article avec le code-barres '" + barecodeValue + "' sera créé.");
                                }
                                else
                                {
                                    // The copy is attached to the reference built for this row, so
                                    // in a real run it links to the reference just saved.
                                    var article = new Copy()
                                    {
                                        bareCode = barecodeValue,
                                        createdAt = now,
                                        createdBy = currentUserBeneficiary,
                                        updatedAt = now,
                                        updatedBy = currentUserBeneficiary,
                                        reference = reference,
                                        site = site,
                                        Status = status
                                    };
                                    article.Save();
                                }
                            }
                            existingCopy.Close();
                        }
                    }
                }
            }
        }
    }
}
