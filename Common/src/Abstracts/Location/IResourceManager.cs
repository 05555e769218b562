/*
 * Declares string lookup by key, a registry of IChangeLocation subscribers that can be added,
 * removed or cleared, and a culture change entry.
 */
using System.Globalization;

namespace Common.Abstracts.Location
{
    public interface IResourceManager
    {
        string GetString(string key);
        void AddChangeLocation(IChangeLocation changeLocation);
        void RemoveChangeLocation(IChangeLocation changeLocation);
        void CleanChangeLocation();
        void ChangeLocation(CultureInfo culture);
    }
}
