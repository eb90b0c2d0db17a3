/*
 * Connects the game to Unity IAP and runs per-product callbacks as purchases resolve. Start calls
 * Initialize, which registers every non-consumable product. Each product gets a success callback
 * that sets its section status to "begin" and saves an "_item_" flag. OnInitialized stores the
 * controller and marks the client ready. Purchase starts a purchase, and the result comes back
 * asynchronously through ProcessPurchase or OnPurchaseFailed. Those handlers look up callbacks by
 * full product ID in three dictionaries, and after-purchase callbacks are one-shot.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

public class StoreClient : MonoBehaviour, IStoreListener {

    private Dictionary<string, System.Action> purchasedCallbacks = new Dictionary<string, System.Action>();
    private Dictionary<string, System.Action> purchaseFailedCallbacks = new Dictionary<string, System.Action>();
    private Dictionary<string, System.Action> afterPurchaseCallbacks = new Dictionary<string, System.Action>();
    private bool isReady;
    IStoreController Controller { get; set; }
    IExtensionProvider Extensions { get; set; }

    /// <summary>
    /// Prefixes the application identifier unless the id already starts with it. For "item1", the
    /// result is the identifier followed by ".item1", and callers may pass either form.
    /// </summary>
    private string GetFullID(string id)
    {
        if(id.StartsWith(Application.identifier)){
            return id;
        }
        else return Application.identifier + "." + id;
    }

    /// <summary>
    /// ストア初期化。インスタンス作成時に呼ぶ必要あり
    /// </summary>
    public void Initialize(){
        // isReady becomes true only in OnInitialized, so this guard blocks a second initialization
        // only after the store has finished connecting.
        if(isReady == true){
            return;
        }

        var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
        foreach(var productInfo in Common.CONST.NONCONSUMABLE_PRODUCTS){
            var pname = GetFullID(productInfo.Key);
            builder.AddProduct(pname, ProductType.NonConsumable);
            // Because these callbacks are registered here, a later SetPurchasedCallback for the
            // same product returns false and adds nothing. The "_item_" prefix starts with an
            // underscore, so Save persists the flag.
            SetPurchasedCallback(pname, () => {
                this.TouchSectionByItemID(productInfo.Key);
                SingletonMonoBehaviour<StorageData>.Instance.Set("_item_" + productInfo.Key, 1);
                SingletonMonoBehaviour<StorageData>.Instance.Save();
            });
            SetPurchaseFailedCallback(pname, () => {});
        }
        UnityPurchasing.Initialize(this, builder);
    }

    /// <summary>
    /// アイテムの有効化処理に伴う連動ステータス処理を行う
    /// アイテムIDが呼び出し元を検索するため、アイテム購入自体はIDだけで行われる
    /// </summary>
    /// <param name="keyID"></param>
    private void TouchSectionByItemID(string keyID)
    {
        var sectionID = Timeline.SECTIONSTATUS_PREFIX + keyID;

        // 一度endになったらもうbeginに戻ることはない
        var v = StorageData.Instance.Get<string>(sectionID, "");
        // Any value other than "end", including a missing one, becomes "begin", so a finished
        // section is never reopened.
        if(v != "end"){
            v = "begin";
        }

        StorageData.Instance.Set(sectionID, v);
    }

    /// <summary>
    /// import of "IStoreListener"
    /// </summary>
    /// <param name="controller"></param>
    /// <param name="extensions"></param>
    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        Controller = controller;
        Extensions = extensions;
        isReady = true;
    }

    /// <summary>
    /// import of "IStoreListener"
    /// </summary>
    /// <param name="error"></param>
    public void OnInitializeFailed(InitializationFailureReason error)
    {
        isReady = false;
    }

    /// <summary>
    /// purchase failed callback. immediately called if purchase process has failed.
    /// import of "IStoreListener"
    /// </summary>
    /// <param name="i"></param>
    /// <param name="p"></param>
    public void OnPurchaseFailed(Product i, PurchaseFailureReason p)
    {
        var id = i.definition.id;
        // The failure callback runs first, then the after-purchase callback runs once and is
        // removed, so a new one can be registered for the next attempt.
        if(purchaseFailedCallbacks.ContainsKey(id)){
            purchaseFailedCallbacks[id]();
        }
        if(afterPurchaseCallbacks.ContainsKey(id)){
            // 後処理もconflictさせずにすむように
            afterPurchaseCallbacks[id]();
            afterPurchaseCallbacks[id] = null;
            afterPurchaseCallbacks.Remove(id);
        }
    }

    /// <summary>
    /// purchase success callback.
    /// import of "IStoreListener"
    /// </summary>
    /// <param name="e"></param>
    /// <returns></returns>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e) {
        string id = e.purchasedProduct.definition.id;

        if(purchasedCallbacks.ContainsKey(id)){
            purchasedCallbacks[id]();
        }
        if(afterPurchaseCallbacks.ContainsKey(id)){
            afterPurchaseCallbacks[id]();
            afterPurchaseCallbacks[id] = null;
            afterPurchaseCallbacks.Remove(id);
        }
        // Returning Complete tells Unity IAP that the transaction is finished once the callbacks
        // above have run.
        return PurchaseProcessingResult.Complete;
    }

    /// <summary>
    /// 非同期でアイテムの購入を実行する
    /// </summary>
    /// <param name="id">アイテムのid</param>
    /// <returns></returns>
    public bool Purchase(string id){
        var p = GetFullID(id);

        // 未初期化状態でも後処理コールバックは呼び出して解放する
        if(isReady != true)
        {
            if(afterPurchaseCallbacks.ContainsKey(p))
            {
                afterPurchaseCallbacks[p]();
                afterPurchaseCallbacks[p] = null;
                afterPurchaseCallbacks.Remove(p);
            }
            return false;
        }

        Controller.products.WithID(p); // none check
        Controller.InitiatePurchase(p);

        // True only means the purchase was started; the outcome arrives later through
        // ProcessPurchase or OnPurchaseFailed.
        return true;
    }

    /// <summary>
    /// アイテム購入に成功したときのコールバックを設定する
    /// </summary>
    /// <param name="id">Purchaseの引数いに指定するアイテムid</param>
    /// <param name="action">ここで指定したメソッドは同じスレッド内で呼び出される</param>
    /// <returns></returns>
    public bool SetPurchasedCallback(string id, System.Action action){
        var p = GetFullID(id);
        // Only one callback is kept per full ID. A second registration returns false and leaves
        // the first one in place.
        if(purchasedCallbacks.ContainsKey(p)){
            return false; // exists
        }
        purchasedCallbacks.Add(p, action);
        return true;
    }
    
    /// <summary>
    /// アイテム購入に失敗したときのコールバックを設定する
    /// </summary>
    /// <param name="id">Purchaseの引数いに指定するアイテムid</param>
    /// <param name="action">ここで指定したメソッドは同じスレッド内で呼び出される</param>
    /// <returns></returns>
    public bool SetPurchaseFailedCallback(string id, System.Action action){
        var p = GetFullID(id);
        if(purchaseFailedCallbacks.ContainsKey(p)){
            return false; // exists
        }
        purchaseFailedCallbacks.Add(p, action);
        return true;
    }
    /// <summary>
    /// 処理結果に関わらず，呼び出されるコールバックを設定する
    /// </summary>
    /// <param name="id">Purchaseの引数いに指定するアイテムid</param>
    /// <param name="action">ここで指定したメソッドは同じスレッド内で呼び出される</param>
    /// <returns></returns>
    public bool SetAfterPurchaseCallback(string id, System.Action action){
        // The callback is removed after it runs on success, on failure, or when Purchase is called
        // before the store is ready.
        var p = GetFullID(id);
        if(afterPurchaseCallbacks.ContainsKey(p)){
            return false; // exists
        }
        afterPurchaseCallbacks.Add(p, action);
        return true;
    }

    /// <summary>
    /// 既に購入済みかどうかを返す
    /// </summary>
    /// <param name="id">コンテンツのID</param>
    /// <returns></returns>
    public bool IsOwnProduct(string id){
        var p = GetFullID(id);
        // Relies on Controller, which is set only in OnInitialized, so this throws if called
        // before initialization succeeds.
        if(Controller.products.WithID(p) != null){
            return true;
        }
        return false;
    }

    /// <summary>
    /// 購入済みアイテムを復元する
    /// </summary>
    /// <returns></returns>
    public bool RestorePurchases(){
        if(isReady != true) return false;
        // Uses the Apple store extension and needs the store to be ready; the restore result
        // passed to the lambda is ignored.
        Extensions.GetExtension<IAppleExtensions>().RestoreTransactions(result => {
        });
        return true;
    }

    // Use this for initialization
    void Start () {
        Initialize();
    }
    // Update is called once per frame
    void Update () {

    }
}
