namespace SolteVex.Views
{
    /// <summary>
    /// The stage the main view shows.
    /// </summary>
    enum MainViewStage
    {
        WAIT_FOR_DEVICE,
        WAIT_FOR_START,
        UPDATING,
        SUCCESS,
        FAILURE,
    }
}
