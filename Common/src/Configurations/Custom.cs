/*
 * Declares an empty public class in the configurations namespace, without members.
 */
namespace Common.Configurations
{
    public class Custom
    {
    }
}
