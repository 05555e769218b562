// Stand-in for the CustomControl library's style enums (no package provides CustomControl).
namespace CustomControl.Style
{
    public enum UIStyle
    {
        Custom
    }

    public enum UIMenuStyle
    {
        Custom
    }
}
