/*
 * Support is true when App.appsType shares any flag bit with this Type.
 */
namespace MediaViewer
{
    public struct AppsData
    {
        public string Name;
        public string? icon;
        public AppsType Type;
        public bool Support => 0 != (App.appsType & Type);
    }
}
