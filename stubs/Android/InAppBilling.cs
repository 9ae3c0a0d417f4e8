// Stands in for Plugin.InAppBilling (v4 API). The store answers "not paid": no purchases, no products, and a purchase
// flow that the user cancels.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    /// <summary>
    /// A fake store that always connects but never has products or purchases: purchases come back
    /// null, and consume and acknowledge report false for any input.
    /// </summary>
    public enum ItemType
    {
        InAppPurchase,
        Subscription,
    }

    public enum ConsumptionState
    {
        NoYetConsumed,
        Consumed,
    }

    public enum PurchaseState
    {
        Purchased,
        Canceled,
        Purchasing,
        Failed,
        Restored,
        Refunded,
        Unknown,
        FreeTrial,
        PaymentPending,
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string Name { get; set; }
        public string LocalizedPrice { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public PurchaseState State { get; set; }
        public ConsumptionState ConsumptionState { get; set; }
        public bool? IsAcknowledged { get; set; }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync(bool enablePendingPurchases = true);
        Task DisconnectAsync();
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null);
        Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier);
        Task<bool> AcknowledgePurchaseAsync(string purchaseToken);
    }

    public static class CrossInAppBilling
    {
        static readonly StoreStandIn store = new StoreStandIn();
        public static IInAppBilling Current => store;

        sealed class StoreStandIn : IInAppBilling
        {
            public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);
            public Task DisconnectAsync() => Task.CompletedTask;
            public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
                => Task.FromResult(Enumerable.Empty<InAppBillingProduct>());

            public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
                => Task.FromResult(Enumerable.Empty<InAppBillingPurchase>());

            /// <summary>
            /// Gives null for every product and ignores the account and profile ids; the plugin
            /// would go through the store's purchase flow instead.
            /// </summary>
            public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
                => Task.FromResult<InAppBillingPurchase>(null);

            public Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier) => Task.FromResult(false);

            public Task<bool> AcknowledgePurchaseAsync(string purchaseToken) => Task.FromResult(false);
        }
    }
}
