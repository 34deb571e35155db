/*
 * Writes a text value into an element parameter found by name, converts it to the parameter's
 * storage type, and reports whether a value was written. Exists only checks that the name
 * resolves.
 */
using System.Globalization;
using Autodesk.Revit.DB;

namespace PelraRel;

/// <summary>Элемент параметрига матн қийматини ёзиш.</summary>
public class SharedParameterService
{
    public bool SetString(Element element, string parameterName, string value)
    {
        if (element == null) return false;

        Parameter parameter = element.LookupParameter(parameterName);
        if (parameter == null) return false;
        if (parameter.IsReadOnly) return false;

        switch (parameter.StorageType)
        {
            case StorageType.String:
                // A null value is stored as an empty string.
                parameter.Set(value ?? string.Empty);
                return true;
            case StorageType.Integer:
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue))
                {
                    parameter.Set(intValue);
                    return true;
                }
                break;
            case StorageType.Double:
                // Commas become dots before parsing, so "2,5" is stored as 2.5. The number is set
                // as a raw internal-unit value.
                if (double.TryParse((value ?? string.Empty).Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double doubleValue))
                {
                    parameter.Set(doubleValue);
                    return true;
                }
                break;
            case StorageType.ElementId:
                // This parse uses the current culture and accepts only values in the int range.
                if (int.TryParse(value, out int idValue))
                {
                    parameter.Set(new ElementId((long)idValue));
                    return true;
                }
                break;
        }

        // Also reached for StorageType.None and for text that does not parse; the parameter is
        // left unchanged.
        return false;
    }

    public bool Exists(Element element, string parameterName)
    {
        if (element == null) return false;
        return element.LookupParameter(parameterName) != null;
    }
}
