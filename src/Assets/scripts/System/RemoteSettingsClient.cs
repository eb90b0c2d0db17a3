/*
 * AdBonusCountInit is read from StorageData, defaulting to the shared constant. Awake writes that
 * constant back each time the component wakes, so any stored value is replaced with it.
 */
using UnityEngine;

public class RemoteSettingsClient : MonoBehaviour
{
    public int AdBonusCountInit
    {
        get => SingletonMonoBehaviour<StorageData>.Instance
            .Get(Common.CONST.AD_BONUS_COUNT_INIT_FLAG, Common.CONST.AD_BONUS_COUNT_INIT);
        set => SingletonMonoBehaviour<StorageData>.Instance
            .Set(Common.CONST.AD_BONUS_COUNT_INIT_FLAG, value);
    }

    void Awake()
    {
        AdBonusCountInit = Common.CONST.AD_BONUS_COUNT_INIT;
    }

    void Start()
    {
    }

    void Update()
    {
    }
}
