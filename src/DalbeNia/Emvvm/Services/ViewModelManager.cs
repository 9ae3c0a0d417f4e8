using System.Collections.Generic;
using DalbeNia.Emvvm.Models;

namespace DalbeNia.Emvvm.Services
{
    /// <summary>
    /// The view-model kinds the app can save and reopen: each Kind maps to its view-model type,
    /// which a saved stack entry is read back as, and to the action that opens its screen.
    /// </summary>
    public static class ViewModelManager
    {
        private static Dictionary<string, ViewModelMapping> mappings = new();

        internal static void SetupMappings(Dictionary<string, ViewModelMapping> viewModelMappings) => mappings = viewModelMappings;

        /// <summary>
        /// Null for an empty or unmapped kind.
        /// </summary>
        internal static ViewModelMapping GetMappingFor(string kind) => kind != null && mappings.TryGetValue(kind, out var mapping) ? mapping : null;
    }
}
