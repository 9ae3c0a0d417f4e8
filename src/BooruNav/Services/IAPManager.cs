/*
 * Tracks whether the user is ad-free and runs in-app billing flows through CrossInAppBilling.
 * Initialize first scans existing purchases, then loads product details for the fixed donation and
 * subscription ID lists into the two collections that GetPriceFor searches, and finally calls
 * OperationsManager.Initialize. ScanActivePurchases consumes pending one-time items, acknowledges
 * the first active subscription and can raise the ad-free flag but never lower it. PurchaseItem
 * checks CanPurchaseItem and a single-flow flag, buys, then rescans. Each billing step connects
 * before its calls and disconnects in a finally block, and setters raise change notifications
 * through the ObservableObject base.
 */
using Android.Runtime;
using Plugin.InAppBilling;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace BooruNav.Services
{
    /// <summary>
    /// The Register attribute gives the type the listed Java-side name for the Android runtime.
    /// </summary>
    [Register("boorunav.Services.IAPManager")]
    internal class IAPManager : DalbeNia.Emvvm.Base.ObservableObject
    {
        //
        // Supporting IAP services
        //

        private readonly ApiService _apiService;

        //
        // Statuses
        //

        private bool isInitialized = false;

        /// <summary>
        /// Becomes true only at the end of a successful Initialize, after both product lists have
        /// been loaded.
        /// </summary>
        internal bool IsInitialized
        {
            get => isInitialized;
            private set => SetProperty(ref isInitialized, value);
        }

        /// <summary>
        /// Reset at the start of each Initialize and set when any step inside it throws; if the
        /// billing client cannot connect, Initialize returns early and leaves both this flag and
        /// IsInitialized false.
        /// </summary>
        private bool initializationFailed = false;

        internal bool InitializationFailed
        {
            get => initializationFailed;
            private set => SetProperty(ref initializationFailed, value);
        }

        /// <summary>
        /// Once a scan has succeeded, later Initialize calls skip the scan loop entirely.
        /// </summary>
        private bool ScanActivePurchasesOnInitializationSuccessful { get; set; } = false;
        /// <summary>
        /// Guards PurchaseItem so only one purchase flow runs at a time.
        /// </summary>
        private bool IsPurchaseUIVisible { get; set; } = false;

        private bool isAdFree = false;

        internal bool IsAdFree
        {
            // Ad-free when the stored flag is set, when no user kind is known (this includes a
            // null service or null UserInfo), or when masking the kind with SupporterOrVIP leaves
            // something other than Anonymous, so either a purchase or the account kind suffices on
            // its own.
            get => isAdFree || _apiService?.UserInfo?.Kind is null ||
                   (_apiService?.UserInfo?.Kind & Models.ApiService.UserKind.SupporterOrVIP) != Models.ApiService.UserKind.Anonymous;
            private set
            {
                // SetProperty returns true only when the value changes, so SubscriptionStatus is
                // announced only then, while UpdateUserAgent runs on every assignment.
                if (SetProperty(ref isAdFree, value))
                {
                    OnPropertyChanged(nameof(SubscriptionStatus));
                }
                State.AppInfo.UpdateUserAgent();
            }
        }

        //
        // Literal status derived data
        //

        internal SubscriptionStatus SubscriptionStatus
        {
            // Only two states are produced, both read from IsAdFree, so the account kind can make
            // this Active without any purchase.
            get
            {
                if (IsAdFree)
                {
                    return SubscriptionStatus.Active;
                }

                return SubscriptionStatus.NoSubscription;
            }
        }

        private string currency = "USD";

        internal string Currency
        {
            get => currency;
            set => SetProperty(ref currency, value);
        }

        //
        // Active subscription info
        //

        private string activeSubscriptionProductId = null;

        /// <summary>
        /// Same placeholder text that GetPriceFor returns when a product is not in the loaded
        /// lists.
        /// </summary>
        private string activeSubscriptionValue = "$0.00";

        internal string ActiveSubscriptionValue
        {
            get => activeSubscriptionValue;
            set => SetProperty(ref activeSubscriptionValue, value);
        }

        //
        // Available offers
        //

        private ObservableCollection<InAppBillingProduct> AvailableDonations = new ObservableCollection<InAppBillingProduct>();

        /// <summary>
        /// Queried as one-time purchases; CanPurchaseItem accepts an in-app purchase only when its
        /// ID is in this list.
        /// </summary>
        private readonly string[] knownDonationsIAPs = new string[]
        {
            "bndonation1",
            "bndonation2",
            "bndonation3",
            "bndonation6",
            "bndonation12",
            "bndonation24",
            "bndonation48"
        };

        private ObservableCollection<InAppBillingProduct> AvailableSubscriptions = new ObservableCollection<InAppBillingProduct>();

        /// <summary>
        /// Queried as subscriptions during Initialize; any active one found by a scan sets the
        /// ad-free flag.
        /// </summary>
        private readonly string[] knownSuscriptionsIAPs = new string[]
        {
            "bnsubscription1",
            "bnsubscription2",
            "bnsubscription3",
            "bnsubscription6",
            "bnsubscription12",
            "bnsubscription24",
            "bnsubscription48"
        };

        //
        // IAP logic code
        //

        internal IAPManager(
            ApiService apiService)
        {
            this._apiService = apiService;
        }

        internal async Task Initialize()
        {
            try
            {
                try
                {
                    // Reset internal state
                    this.InitializationFailed = false;

                    // If we don't know the existing active purchases, keep scanning until we can't...
                    if (!this.ScanActivePurchasesOnInitializationSuccessful)
                    {
                        // Up to ten attempts run back to back with no delay; ScanActivePurchases
                        // returns false without a current activity or connection, or on any
                        // exception.
                        var attempt = 0;
                        while (attempt < 10)
                        {
                            var scanSuccess = await this.ScanActivePurchases();
                            if (scanSuccess)
                            {
                                this.ScanActivePurchasesOnInitializationSuccessful = true;
                                break;
                            }

                            attempt++;
                        }
                    }

                    if (!this.ScanActivePurchasesOnInitializationSuccessful)
                    {
                        // Thrown so the catch below marks InitializationFailed when all ten scans
                        // failed.
                        throw new Exception("FAILED TO GET ACTIVE PURCHASES");
                    }

                    // Populate offers
                    var connected = await CrossInAppBilling.Current.ConnectAsync(true);
                    // Returning from inside the try still runs the finally disconnect;
                    // IsInitialized stays false and no failure is flagged.
                    if (connected is false)
                        return;
                    // A null product result is treated as an empty list, leaving the collection
                    // cleared.
                    var foundDonations = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.InAppPurchase, this.knownDonationsIAPs) ?? Enumerable.Empty<InAppBillingProduct>();
                    this.AvailableDonations.Clear();
                    foreach (var item in foundDonations)
                    {
                        this.AvailableDonations.Add(item);
                    }

                    var foundSubscriptions = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.Subscription, this.knownSuscriptionsIAPs) ?? Enumerable.Empty<InAppBillingProduct>();
                    this.AvailableSubscriptions.Clear();
                    foreach (var item in foundSubscriptions)
                    {
                        this.AvailableSubscriptions.Add(item);
                    }

                    // Takes the currency of the first loaded product, donations before
                    // subscriptions; it becomes null when no product was found, and is written to
                    // the field, so no change notification is raised.
                    this.currency = this.AvailableDonations.Concat(this.AvailableSubscriptions).FirstOrDefault()?.CurrencyCode;
                    this.IsInitialized = true;
                    OperationsManager.Initialize();
                }
                catch (Exception)
                {
                    this.InitializationFailed = true;
                }
                finally
                {
                    await CrossInAppBilling.Current.DisconnectAsync();
                }

                // The scan run during Initialize happened before the product lists were filled, so
                // GetPriceFor gave "$0.00" then; recomputing here picks up the real localized
                // price.
                if (this.IsInitialized && this.IsAdFree)
                {
                    this.ActiveSubscriptionValue = this.GetPriceFor(ItemType.Subscription, this.activeSubscriptionProductId);
                }
            }
            catch (Exception)
            {
            }
        }

        internal async Task<bool> ScanActivePurchases()
        {
            bool success = true;
            try
            {
                // Billing needs a current activity; returning false lets the retry loops in
                // Initialize and PurchaseItem try again.
                if (Platform.CurrentActivity is null)
                {
                    return false;
                }

                var connected = await CrossInAppBilling.Current.ConnectAsync(true);
                if (connected is false)
                {
                    return false;
                }

                // Find orphan one-time payments/items and consume them if any, SHOULD NOT HAPPEN.
                var purchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase) ?? Enumerable.Empty<InAppBillingPurchase>();
                foreach (var purchase in purchases)
                {
                    if (purchase.ConsumptionState is ConsumptionState.NoYetConsumed &&
                        purchase.State is PurchaseState.Purchased)
                    {
                        await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
                    }
                }

                // Query current ad-free status
                var subscriptions = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.Subscription) ?? Enumerable.Empty<InAppBillingPurchase>();
                bool foundAdFreeSubscription = false;
                foreach (var purchase in subscriptions)
                {
                    // Only the first subscription that is unconsumed and in an active state
                    // counts; it is acknowledged if needed and its ID and price are stored before
                    // the loop stops.
                    if (purchase.ConsumptionState is ConsumptionState.NoYetConsumed &&
                        this.IsActivePurchaseState(purchase.State))
                    {
                        if (purchase.IsAcknowledged is false)
                        {
                            await CrossInAppBilling.Current.AcknowledgePurchaseAsync(purchase.PurchaseToken);
                        }

                        foundAdFreeSubscription = true;
                        this.activeSubscriptionProductId = purchase.ProductId;
                        this.ActiveSubscriptionValue = this.GetPriceFor(ItemType.Subscription, this.activeSubscriptionProductId);
                        break;
                    }
                }
                // The flag is only ever raised here: a scan that finds no subscription leaves an
                // earlier true value in place.
                if (this.IsAdFree is false)
                {
                    this.IsAdFree = foundAdFreeSubscription;
                }
            }
            catch (Exception)
            {
                // Any exception from the billing calls makes the scan report failure; the finally
                // block still disconnects.
                success = false;
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }
            return success;
        }

        /// <summary>
        /// A donation is allowed only when the user is already ad-free and the ID is listed, and a
        /// subscription only when not ad-free; for example, CanPurchaseItem(InAppPurchase,
        /// "bndonation3") is false for a user who is not ad-free, and other item types are always
        /// refused.
        /// </summary>
        internal bool CanPurchaseItem(ItemType itemType, string productId)
        {
            switch (itemType)
            {
                case ItemType.InAppPurchase:
                    if (!(IsAdFree && this.knownDonationsIAPs.Contains(productId))) return false;
                    return true;
                case ItemType.Subscription:
                    if (IsAdFree is true) return false;
                    return true;
            }
            return false;
        }

        internal async Task PurchaseItem(ItemType itemType, string productId)
        {
            if (this.CanPurchaseItem(itemType, productId) is false)
                return;

            // A second call while a flow is open returns at once; the flag is cleared on a failed
            // connection and after the purchase attempt.
            if (this.IsPurchaseUIVisible)
                return;
            this.IsPurchaseUIVisible = true;
            
            try
            {
                var connected = await CrossInAppBilling.Current.ConnectAsync(true);
                if (connected is false)
                {
                    this.IsPurchaseUIVisible = false;
                    return;
                }

                var purchase = await CrossInAppBilling.Current.PurchaseAsync(productId, itemType);
                if (purchase != null)
                {
                    var id = purchase.Id;
                    var token = purchase.PurchaseToken;
                    var state = purchase.State;
                    // IsActivePurchaseState also accepts pending, restored and trial states, so
                    // these are handled like completed purchases.
                    if (this.IsActivePurchaseState(state))
                    {
                        // Handle purchase
                        if (itemType == ItemType.Subscription)
                        {
                            // Subscriptions set the ad-free flag immediately, before the rescan;
                            // donations change no local state here.
                            if (purchase.IsAcknowledged is false)
                            {
                                await CrossInAppBilling.Current.AcknowledgePurchaseAsync(purchase.PurchaseToken);
                            }

                            this.IsAdFree = true;
                            this.activeSubscriptionProductId = purchase.ProductId;
                            this.ActiveSubscriptionValue = this.GetPriceFor(ItemType.Subscription, this.activeSubscriptionProductId);
                        }

                        // Update our state for correctness checking
                        var attempt = 0;
                        // Up to ten rescans confirm the stored state; if all fail, the flags set
                        // just above remain as they are.
                        while (attempt < 10)
                        {
                            var scanSuccess = await this.ScanActivePurchases();
                            if (scanSuccess)
                            {
                                break;
                            }

                            attempt++;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }

            // Reached after the finally block, including when an exception was caught, so the
            // purchase flow can be opened again.
            this.IsPurchaseUIVisible = false;
            return;
        }
        
        internal string GetPriceFor(InAppBillingProduct product)
        {
            // Returns the store's localized price text for the product.
            return product.LocalizedPrice;
        }

        /// <summary>
        /// Searches only the lists filled by Initialize using exact string comparison, so before
        /// Initialize, for an unknown or null ID, or for another item type, the result is the
        /// "$0.00" fallback.
        /// </summary>
        internal string GetPriceFor(ItemType itemType, string productId)
        {
            switch (itemType)
            {
                case ItemType.InAppPurchase:
                    var donation = this.AvailableDonations.Where(x => x.ProductId.Equals(productId)).FirstOrDefault();
                    if (donation != null) return this.GetPriceFor(donation);
                    break;
                case ItemType.Subscription:
                    var subscription = this.AvailableSubscriptions.Where(x => x.ProductId.Equals(productId)).FirstOrDefault();
                    if (subscription != null) return this.GetPriceFor(subscription);
                    break;
            }

            return "$0.00";
        }

        /// <summary>
        /// Only Canceled, Failed and Unknown are inactive; refunded, pending and any value not
        /// listed fall through to true.
        /// </summary>
        internal bool IsActivePurchaseState(PurchaseState state)
        {
            switch (state)
            {
                case PurchaseState.Canceled:
                case PurchaseState.Failed:
                case PurchaseState.Unknown:
                    return false;
                case PurchaseState.Purchased:
                case PurchaseState.Refunded:
                case PurchaseState.Purchasing:
                case PurchaseState.Restored:
                case PurchaseState.FreeTrial:
                case PurchaseState.PaymentPending:
                default:
                    return true;
            }
        }
    }
}
