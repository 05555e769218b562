/*
 * Declares a culture-change subscriber with an index and a callback taking the new CultureInfo.
 */
using System.Globalization;

namespace Common.Abstracts.Location
{
    public interface IChangeLocation
    {
        int ResourceIndex { get; }
        void ChangeLocation(CultureInfo culture);
    }
}
