namespace Ixtelin.Kinesis
{
    /// <summary>
    /// The app that an event is sent for.
    /// </summary>
    public enum IxtelinBigDataApps
    {
        App
    }
}
