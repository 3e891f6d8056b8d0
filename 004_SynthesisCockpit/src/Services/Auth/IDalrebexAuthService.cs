/*
 * Session contract: load, save, clear or check a stored session, fill one from the auth window,
 * and log out.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using SynthesisCockpit.Models.Auth;

namespace SynthesisCockpit.Services.Auth;

public interface IDalrebexAuthService
{
    bool TryLoadSavedSession();
    void SaveSession();
    void ClearSavedSession();
    void PopulateFromAuthWindow();
    void Logout(bool clearSaved = true);
    bool HasValidSavedSession();
}
