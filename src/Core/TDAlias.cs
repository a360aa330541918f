using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// One item of a select list: the field and the name it is read under.
    /// </summary>
    public class TDAlias
    {
        public string Field { get; set; }
        public string Alias { get; set; }

        /// <summary>
        /// Splits a select list at its commas: "ID AS X, NAME N, PRICE" gives ID/X, NAME/N and
        /// PRICE/PRICE.
        /// </summary>
        public static List<TDAlias> GetAliasesList(string selectString)
        {
            var aliases = new List<TDAlias>();
            if (string.IsNullOrWhiteSpace(selectString))
                return aliases;

            foreach (string item in selectString.Split(','))
            {
                string[] words = Regex.Replace(item.Trim(), @"\s+AS\s+", " ", RegexOptions.IgnoreCase)
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0)
                    aliases.Add(new TDAlias { Field = words[0], Alias = words[words.Length - 1] });
            }
            return aliases;
        }
    }
}
