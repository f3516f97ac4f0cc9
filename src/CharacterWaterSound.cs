/*
 * Plays a splash clip through a 3D AudioSource whenever this object's collider enters or leaves a
 * trigger tagged "Water". Sound stays off until SetSoundEnabled(true) is called.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class CharacterWaterSound : MonoBehaviour
{
    [Header("Water Sound Settings")]
    public AudioClip splashSound;
    [Range(0f, 1f)]
    public float splashVolume = 1f;

    private AudioSource audioSource;
    private bool isSoundEnabled = false;

    void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        audioSource.playOnAwake = false;
        // With a full 3D blend and distances from 1 to 15, the splash fades as the listener moves
        // away.
        audioSource.spatialBlend = 1f; // 3D音源（距離減衰）を有効化
        audioSource.minDistance = 1f;
        audioSource.maxDistance = 15f;
    }

    public void SetSoundEnabled(bool enabled)
    {
        isSoundEnabled = enabled;
    }

    // 水面（Water）のトリガーに入った瞬間に音を鳴らす
    private void OnTriggerEnter(Collider other)
    {
        if (!isSoundEnabled) return;

        if (other.CompareTag("Water") && splashSound != null)
        {
            // PlayOneShot lets overlapping splashes layer instead of cutting each other off.
            audioSource.PlayOneShot(splashSound, splashVolume);
        }
    }

    // 水面（Water）のトリガーから出た瞬間にも音を鳴らす
    private void OnTriggerExit(Collider other)
    {
        if (!isSoundEnabled) return;

        if (other.CompareTag("Water") && splashSound != null)
        {
            audioSource.PlayOneShot(splashSound, splashVolume);
        }
    }
}
