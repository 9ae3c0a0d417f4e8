/*
 * Carries tag suggestions and a "fo" flag for JSON, with the tags serialized both as the "t" array
 * and as a compact "ts" string of type:text pairs joined by 'I'; TagString builds that string from
 * Tags and parses it back into Tags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalbeNia.Booru.Enums;
using Newtonsoft.Json;

namespace DalbeNia.Booru.Models.ApiServices
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class TagSuggestionsResponse
    {
        [JsonProperty(PropertyName = "ts")]
        public string TagString
        {
            get
            {
                StringBuilder builder = new StringBuilder();

                if (Tags != null)
                {
                    foreach (TagInfoDefinition def in Tags)
                    {
                        if (builder.Length > 0)
                            builder.Append('I');

                        // For example, type 2 with text "foo" becomes "2:foo", and a second tag
                        // appends "I0:bar".
                        builder.Append((int)def.Type);
                        builder.Append(':');
                        builder.Append(def.Text);
                    }
                }

                return builder.ToString();
            }
            set
            {
                List<TagInfoDefinition> list = new List<TagInfoDefinition>();

                int idx = 0;
                if (!String.IsNullOrEmpty(value))
                {
                    foreach (string str in value.Split('I'))
                    {
                        // Only the first ':' splits, so "1:a:b" gives type 1 and text "a:b".
                        idx = str.IndexOf(':');
                        list.Add(new TagInfoDefinition { Type = (TagType)int.Parse(str.Substring(0, idx)), Text = str.Substring(idx + 1) });
                    }
                }
                // A null or empty value leaves an empty array, not null.
                Tags = list.ToArray();

                list.Clear();
                list = null;
            }
        }

        [JsonProperty(PropertyName = "fo")]
        internal bool FoundOptimal { get; set; }

        [JsonProperty(PropertyName = "t")]
        internal TagInfoDefinition[] Tags { get; set; } = { };
    }
}
