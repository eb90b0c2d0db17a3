// Stand-in for Unity IAP, UnityEngine.Purchasing (billing not rebuilt): products as added, nothing owned, purchases declined, restore restores nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing {
    public enum ProductType {
        NonConsumable,
    }

    public enum InitializationFailureReason {
        PurchasingUnavailable,
    }

    public enum PurchaseFailureReason {
        PaymentDeclined,
    }

    public enum PurchaseProcessingResult {
        Complete,
    }

    public interface IStoreListener {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
    }

    public interface IStoreController {
        ProductCollection products { get; }
        void InitiatePurchase(string productId);
    }

    public interface IStoreExtension {
    }

    public interface IAppleExtensions : IStoreExtension {
        void RestoreTransactions(Action<bool> callback);
    }

    public interface IExtensionProvider {
        T GetExtension<T>() where T : IStoreExtension;
    }

    public class ProductDefinition {
        public string id { get; private set; }
        public ProductType type { get; private set; }

        public ProductDefinition(string id, ProductType type) {
            this.id = id;
            this.type = type;
        }
    }

    public class Product {
        public ProductDefinition definition { get; private set; }

        internal Product(ProductDefinition definition) {
            this.definition = definition;
        }
    }

    public class ProductCollection {
        private List<Product> all = new List<Product>();

        internal ProductCollection(IEnumerable<ProductDefinition> definitions) {
            foreach (var definition in definitions) {
                all.Add(new Product(definition));
            }
        }

        public Product WithID(string id) {
            return all.Find(p => p.definition.id == id);
        }
    }

    public class PurchaseEventArgs {
        public Product purchasedProduct { get; private set; }

        internal PurchaseEventArgs(Product purchasedProduct) {
            this.purchasedProduct = purchasedProduct;
        }
    }

    public class StandardPurchasingModule {
        private static StandardPurchasingModule instance = new StandardPurchasingModule();

        public static StandardPurchasingModule Instance() {
            return instance;
        }
    }

    public class ConfigurationBuilder {
        internal List<ProductDefinition> definitions = new List<ProductDefinition>();

        public static ConfigurationBuilder Instance(StandardPurchasingModule module) {
            return new ConfigurationBuilder();
        }

        public ConfigurationBuilder AddProduct(string id, ProductType type) {
            definitions.RemoveAll(d => d.id == id);
            definitions.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public static class UnityPurchasing {
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder) {
            var controller = new StoreController(listener, new ProductCollection(builder.definitions));
            // OnInitialized runs synchronously before Initialize returns, whereas Unity IAP calls
            // it later, asynchronously.
            listener.OnInitialized(controller, new ExtensionProvider());
        }

        private class StoreController : IStoreController {
            private IStoreListener listener;

            public ProductCollection products { get; private set; }

            public StoreController(IStoreListener listener, ProductCollection products) {
                this.listener = listener;
                this.products = products;
            }

            public void InitiatePurchase(string productId) {
                Product product = products.WithID(productId);
                if (product == null) {
                    Debug.Log("Unable to purchase unknown product with id: " + productId);
                    return;
                }
                // 課金は再現しない: 支払われない
                Debug.Log("UnityPurchasing.InitiatePurchase " + productId + ": not paid");
                listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
            }
        }

        private class ExtensionProvider : IExtensionProvider, IAppleExtensions {
            public T GetExtension<T>() where T : IStoreExtension {
                // Only IAppleExtensions is implemented, so asking for any other extension type
                // throws InvalidCastException here.
                return (T)(IStoreExtension)this;
            }

            public void RestoreTransactions(Action<bool> callback) {
                Debug.Log("UnityPurchasing.RestoreTransactions: nothing to restore");
                callback(true);
            }
        }
    }
}
