namespace Bee.BeeDriver
{
    public class ActiveBuildStatus
    {
        public ActiveBuildStatus(string description, (int finishedOrUpToDate, int queued)? progress)
        {
            Description = description;
            Progress = progress;
        }

        public string Description { get; }

        // Nodes finished or up to date, and nodes queued; null while no backend runs.
        public (int finishedOrUpToDate, int queued)? Progress { get; }
    }
}
