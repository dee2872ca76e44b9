/*
 * Supplies beneficiary autocomplete suggestions for a WPF suggestion control. Each space-separated
 * word of the input becomes a clause matching first name, last name or matricule, and the clauses
 * are joined with AND before Entity.Beneficiairy.GetAll, so every word must match. Results are
 * sorted by last name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Mediatheque.AutoComplete
{
    class BeneficiairiesSuggestionProvider : WpfControls.ISuggestionProvider
    {
        public IEnumerable GetSuggestions(string filters)
        {
            if (string.IsNullOrEmpty(filters))
                return null;

            // Input under three characters returns null instead of an empty list, so no query
            // runs.
            if (filters.Length < 3)
                return null;

            List<Entity.Beneficiairy> suggestions = new List<Entity.Beneficiairy>();
            List<string> filterQueries = new List<string>();

            foreach (string s in filters.Split(' '))
            {
                // Doubling each quote keeps a word such as l'eau inside the quoted LIKE literal.
                string value = s.Replace("'", "''");
                // Consecutive spaces give an empty word, whose LIKE '%%' clause matches every row.
                filterQueries.Add(" (firstname LIKE '%" + value + "%' OR lastname LIKE '%" + value + "%' OR matricule LIKE '%" + value + "%') ");
            }

            suggestions.AddRange(Entity.Beneficiairy.GetAll(string.Join(" AND ", filterQueries), "", true).OrderBy(x => x.lastname).ToList());

            return suggestions;
        }
    }

}
