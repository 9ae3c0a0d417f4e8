/*
 * Holds what one navigation view works on: a NavigationEngine, the list of ImageDataItem entries
 * it shows, the selected item and a SettingsSet. When no own list or settings are set, it falls
 * back to the engine's items and State.PreviewingSettingsSet. Clone makes a child context that
 * shares the engine. Flags mark what the clone does not own, so disposing it only drops
 * references.
 */
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.Settings;
using System;
using System.Collections.ObjectModel;

namespace BooruNav.Models
{
    internal class NavigationContext : IDisposable
    {
        private ObservableCollection<ImageDataItem> contextItems;
        private ImageDataItem selectedItem;
        private SettingsSet settingsSet;

        internal ObservableCollection<ImageDataItem> ContextItems
        {
            // With no own list, the engine's Items collection is returned, so a context built
            // without items shows the whole engine result.
            get => contextItems != null ? contextItems : Engine.Items;
            set => contextItems = value;
        }

        internal ImageDataItem SelectedItem
        {
            get => selectedItem;
            set => selectedItem = value;
        }

        internal NavigationEngine Engine { get; set; }

        internal BooruAPIHandler BooruAPIHandler
        {
            get => Engine?.BooruProfile?.BooruAPIHandler;
        }

        internal BooruProfile BooruProfile
        {
            get => Engine?.BooruProfile;
        }

        internal SettingsSet SettingsSet
        {
            get => settingsSet != null ? settingsSet : State.PreviewingSettingsSet;
            set => settingsSet = value;
        }

        internal NavigationContext Clone(ObservableCollection<ImageDataItem> items = null, ImageDataItem selectedItem = null, SettingsSet settingsSet = null)
        {
            var clonedContext = new NavigationContext();
            clonedContext.Engine = Engine;
            // The clone shares this engine, so disposing the clone must not unregister or stop it.
            clonedContext.CanDisposeNavigationEngine = false;
            // Either branch leaves the clone not owning its list. With items null, this context's
            // own field is copied; it may itself be null, in which case the clone reads
            // Engine.Items.
            if (items != null)
            {
                clonedContext.contextItems = items;
                clonedContext.CanDisposeItems = false;
            }
            else if (clonedContext.contextItems == null)
            {
                clonedContext.contextItems = contextItems;
                clonedContext.CanDisposeItems = false;
            }
            if (settingsSet != null)
            {
                clonedContext.settingsSet = settingsSet;
                clonedContext.CanDisposeItems = false;
            }
            else if (clonedContext.settingsSet == null)
            {
                clonedContext.settingsSet = this.settingsSet;
                clonedContext.CanDisposeItems = false;
            }
            clonedContext.selectedItem = selectedItem;
            return clonedContext;
        }

        private bool CanDisposeNavigationEngine = true;
        private bool CanDisposeItems = true;
        private bool disposed = false;

        public void Dispose()
        {
            if (disposed)
                return;

            // Only a context that owns its engine unregisters it and asks a running one to stop.
            if (CanDisposeNavigationEngine && Engine != null)
            {
                Engine.UnregisterFromTracker();
                if (Engine.IsRunning)
                    Engine.StopAsync().ConfigureAwait(false);
            }
            Engine = null;
            // GCHelper clears the list only when this context owns both engine and items;
            // otherwise just the references are dropped, so a shared collection stays intact.
            if (CanDisposeNavigationEngine && CanDisposeItems)
            {
                selectedItem = null;
                DalbeNia.Helpers.GCHelper.ClearAndSetNull(ref contextItems);
            }
            else
            {
                selectedItem = null;
                contextItems = null;
            }

        }

    }
}
