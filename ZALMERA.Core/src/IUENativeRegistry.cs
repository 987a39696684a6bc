/*
 * Looks up native handlers by index or name; each handler receives interpreter, frame and
 * arguments and returns an object.
 */
namespace ZALMERA.UEScript;

public interface IUENativeRegistry
{
    UENativeHandler? GetByIndex(int idx);
    UENativeHandler? GetByName(string name);
    void OnUnknownNative(int idx, string name, string context);
    string NameOfIndex(int idx);
}

public delegate object UENativeHandler(UEInterpreter interp, UEFrame frame, object[] args);
