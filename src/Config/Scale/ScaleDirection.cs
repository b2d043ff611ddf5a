/*
 * Direction of a scale: unknown, in or out.
 */
namespace WeighbridgeModule.Config.Scale
{
    public enum ScaleDirection
    {
        Unknown,
        In,
        Out
    }
}
