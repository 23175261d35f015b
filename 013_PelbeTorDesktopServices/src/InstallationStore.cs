using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.DesktopServices;

public interface IInstallationStore
{
    InstallationState? Load();
    void Save(InstallationState state);
}
