/// <summary>
/// Holds a RenrilioID string alongside a document path, with no behavior.
/// </summary>
public class DocID
{
    public string RenrilioID;
    public string DocPath;
}
