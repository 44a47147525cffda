namespace TELTATRO.ETL.DataLoader.UI.Components.Model;

/// <summary>
/// How the upload dialog was closed.
/// </summary>
public enum DialogResult
{
    Success,
    Failure,
    Cancelled
}
