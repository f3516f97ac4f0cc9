/// <summary>
/// Three quality tiers whose implicit values run from 0 for Low to 2 for High.
/// </summary>
public enum QualityLevel
{
    Low,
    Middle,
    High
}
