/*
 * Holds one site's filter settings as read from or written to JSON by Newtonsoft.Json. These are
 * the site's FQDN, tag lists, post IDs, starting page numbers, post ID bounds and two enforcement
 * flags. The private fields carry the JSON data, and the internal properties only pass it through
 * to other code.
 */
using Newtonsoft.Json;

namespace DalbeNia.Models
{
    /// <summary>
    /// With opt-in serialization, only members marked JsonProperty are read or written, so the
    /// private fields are serialized and the internal properties below are not.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class SuperSafeFilterDataDefinition
    {
        [JsonProperty]
        private string fqdn;
        [JsonProperty]
        private string[] forbiddenSearchableApproximateTags;
        [JsonProperty]
        private string[] forbiddenSearchableExactTags;
        [JsonProperty]
        private string[] forbiddenApproximateTags;
        [JsonProperty]
        private string[] forbiddenExactTags;
        [JsonProperty]
        private long[] forbiddenPostsIds;
        /// <summary>
        /// Field initializers run when the object is constructed, before the JSON is applied, so a
        /// key missing from the JSON keeps its value here: page 1 with tags, page 70 without.
        /// </summary>
        [JsonProperty]
        private int initialPageWithTags = 1;
        [JsonProperty]
        private int initialPageWithoutTags = 70;
        /// <summary>
        /// A missing key leaves -1.
        /// </summary>
        [JsonProperty]
        private int dontTrustPostsAfterId = -1;
        [JsonProperty]
        private int trustPostsBeforeId = -1;
        [JsonProperty]
        private bool enforceSafe = true;
        [JsonProperty]
        private bool enforceAcceptable = true;
        /// <summary>
        /// The JSON keys are the field names as written, such as "fqdn", so renaming a field
        /// changes the JSON it reads and writes.
        /// </summary>
        internal string FQDN { get => fqdn; set => fqdn = value; }
        internal string[] ForbiddenSearchableApproximateTags { get => forbiddenSearchableApproximateTags; set => forbiddenSearchableApproximateTags = value; }
        internal string[] ForbiddenSearchableExactTags { get => forbiddenSearchableExactTags; set => forbiddenSearchableExactTags = value; }
        internal string[] ForbiddenApproximateTags { get => forbiddenApproximateTags; set => forbiddenApproximateTags = value; }
        internal string[] ForbiddenExactTags { get => forbiddenExactTags; set => forbiddenExactTags = value; }
        internal long[] ForbiddenPostsIds { get => forbiddenPostsIds; set => forbiddenPostsIds = value; }
        internal int InitialPageWithTags { get => initialPageWithTags; set => initialPageWithTags = value; }
        internal int InitialPageWithoutTags { get => initialPageWithoutTags; set => initialPageWithoutTags = value; }
        internal int DontTrustPostsAfterId { get => dontTrustPostsAfterId; set => dontTrustPostsAfterId = value; }
        internal int TrustPostsBeforeId { get => trustPostsBeforeId; set => trustPostsBeforeId = value; }
        internal bool EnforceSafe { get => enforceSafe; set => enforceSafe = value; }
        internal bool EnforceAcceptable { get => enforceAcceptable; set => enforceAcceptable = value; }
    }
}
