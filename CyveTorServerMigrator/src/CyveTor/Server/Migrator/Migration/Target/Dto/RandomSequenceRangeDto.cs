namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// The formatted first and last change ids of a committed range.
    /// </summary>
    public class RandomSequenceRangeDto
    {
        public string From { get; set; }

        public string To { get; set; }
    }
}
