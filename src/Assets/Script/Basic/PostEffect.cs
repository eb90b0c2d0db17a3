/*
 * Applies an optional full-screen shader to the rendered image. EnableEffect loads
 * "Custom/MonoTone" or "Custom/Sepia" into a material and enables the component, and OnRenderImage
 * blits each frame through that material. When no material is set, the frame is copied unchanged.
 */
using UnityEngine;

public class PostEffect : MonoBehaviour {

    public Material Effect;

    public void EnableEffect(string type){
        if(type == "MonoTone" || type == "Sepia")
        {
            this.enabled = true;
            Effect = new Material(Shader.Find("Custom/" + type));
            return;
        }
        Debug.Log("unknown effect type: " + type);
    }
    /// <summary>
    /// Every type, including the empty default, clears the material and disables the component.
    /// </summary>
    public void DisableEffect(string type = ""){
        if(type == "MonoTone" || type == "Sepia")
        {
            Effect = null;
            this.enabled = false;
            return;
        }
        // fallback
        Effect = null;
        this.enabled = false;
    }


    void OnRenderImage(RenderTexture src, RenderTexture dest){
        if(Effect != null)
        {
            Graphics.Blit(src, dest, Effect);
        }
        else Graphics.Blit(src, dest);
    }
}
