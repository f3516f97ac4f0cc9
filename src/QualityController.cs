/*
 * Switches rendering quality by changing only the dynamic-resolution scale. Awake registers a
 * static callback with DynamicResolutionHandler that returns a stored percentage, and each level
 * selects one of three inspector percentages. The static Apply forwards to the most recently
 * awakened instance and does nothing when there is none, so MenuController can call it without a
 * reference.
 */
using UnityEngine;
using UnityEngine.Rendering;

// 画質選択。Dynamic Resolution（内部解像度%）を切り替える。
// 描画距離を変えないのでオブジェクトが消えない。
public class QualityController : MonoBehaviour
{
    [Header("Render Scale (%) per level")]
    [Range(30, 100)] public float lowPercent = 60f;
    [Range(30, 100)] public float middlePercent = 80f;
    [Range(30, 100)] public float highPercent = 100f;

    private static QualityController instance;

    // Dynamic Resolution が参照する現在の拡大率（static で固定割り当て）
    private static float s_screenPercentage = 80f;

    public static QualityLevel Current { get; private set; } = QualityLevel.Middle;

    void Awake()
    {
        instance = this;

        DynamicResolutionHandler.SetDynamicResScaler(
            GetScreenPercentage,
            DynamicResScalePolicyType.ReturnsPercentage);

        ApplyQuality(QualityLevel.Middle);
    }

    static float GetScreenPercentage()
    {
        return s_screenPercentage;
    }

    public void ApplyQuality(QualityLevel level)
    {
        Current = level;
        // An unrecognised level keeps the current percentage but still updates Current.
        s_screenPercentage = level switch
        {
            QualityLevel.Low => lowPercent,
            QualityLevel.Middle => middlePercent,
            QualityLevel.High => highPercent,
            _ => s_screenPercentage,
        };
    }

    public static void Apply(QualityLevel level)
    {
        if (instance != null) instance.ApplyQuality(level);
    }
}
