/*
 * Declares two five-step settings scales, each ordered from the closest or densest option to the
 * farthest or sparsest.
 */
namespace OneMapToRuleThemAll
{
    public enum AutoPinDistance
    {
        Closest,
        Closer,
        Midrange,
        Farther,
        Farthest
    }

    public enum PinDensity
    {
        MostPins,
        MorePins,
        ModeratePins,
        FewerPins,
        FewestPins
    }
}
