// Stand-in for the 2DxFX sprite effects asset (nothing drawn): the effect components' CallUpdate does nothing.
using UnityEngine;

public abstract class _2dxFX_Base : MonoBehaviour {
    public void CallUpdate() {
    }
}

public class _2dxFX_NoiseAnimated : _2dxFX_Base {
}

public class _2dxFX_Hologram : _2dxFX_Base {
}

public class _2dxFX_GrayScale : _2dxFX_Base {
}

public class _2dxFX_GoldFX : _2dxFX_Base {
}

public class _2dxFX_ColorChange : _2dxFX_Base {
}
