namespace IxtelinSequoia.ILogger
{
    /// <summary>
    /// The logger that Sequoia components may be handed; none of its members is used here.
    /// </summary>
    public interface ISequoiaLogger
    {
    }
}
