/*
 * Swaps the material on this object's MeshRenderer, which is looked up once in Awake.
 */
using UnityEngine;

public class Quad : MonoBehaviour {
    private MeshRenderer meshRenderer;

    void Awake() {
        meshRenderer = GetComponent<MeshRenderer>();
    }

    public void UpdateTexture(Material material) {
        // A null material, or an object without a MeshRenderer, leaves things unchanged. Assigning
        // .material gives this renderer its own material instance.
        if(material != null && meshRenderer != null) {
            meshRenderer.material = material;
        }
    }
}
