namespace Solvotec.MVVM.UI
{
    /// <summary>
    /// Lets the user pick a file; the result is null or false when nothing was picked.
    /// </summary>
    public interface IBrowseVisualizer
    {
        bool? Show(string title, string filter, out string selectedPath);
    }
}
