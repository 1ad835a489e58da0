/*
 * Profiler output modes a build request chooses between.
 */
namespace Bee.BeeDriver
{
    public enum ProfilerMode
    {
        TraceEvents,
        FullChromeTrace,
        None,
    }
}
