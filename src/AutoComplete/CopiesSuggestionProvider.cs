/*
 * Supplies copy autocomplete suggestions for a WPF suggestion control. Results are limited to the
 * current session's site and to status_id 1. Each space-separated word must appear in the copy's
 * bar code or in its reference's name, and results are sorted by reference name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Mediatheque.AutoComplete
{
    class CopiesSuggestionProvider : WpfControls.ISuggestionProvider
    {
        public IEnumerable GetSuggestions(string filters)
        {
            if (string.IsNullOrEmpty(filters))
                return null;

            if (filters.Length < 3)
                return null;

            List<Entity.Copy> suggestions = new List<Entity.Copy>( );
            List<string> filterQueries = new List<string>( );

            foreach (string s in filters.Split(' '))
            {
                string value = s.Replace("'", "''");
                // The site condition is repeated in every word's clause; because the clauses are
                // joined with AND, this filters the same as stating it once.
                filterQueries.Add(" `site_id` = '" + Entity.CurrentSession.getInstance().site.Id + "' AND (`bar_code` LIKE '%" + value + "%' OR (SELECT `references`.`name` FROM `references` WHERE `references`.`id` = `copies`.`reference_id`) LIKE '%" + value + "%') ");
            }

            // This is appended after the loop, so the status filter appears once whatever the word
            // count.
            filterQueries.Add(" `status_id` = 1");

            suggestions.AddRange(Entity.Copy.GetAll(string.Join(" AND ", filterQueries), null, false, "", true).OrderBy(x => x.reference.name).ToList( ));

            return suggestions;
        }
    }

}
