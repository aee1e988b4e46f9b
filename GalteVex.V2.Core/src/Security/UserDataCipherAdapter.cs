using GalteVex.V2.Core.Telemetry;

namespace GalteVex.V2.Core.Security;

/// <summary>
/// <see cref="IUserDataCipher"/> over <see cref="UserDataProtector"/> with this machine's id.
/// Building it also lets <see cref="UserDataProtector.Unprotect(byte[])"/> read data protected
/// under that id.
/// </summary>
public sealed class UserDataCipherAdapter : IUserDataCipher
{
    private readonly string _machineId;

    public UserDataCipherAdapter(IMachineIdProvider machineId)
    {
        _machineId = machineId.MachineId;
        UserDataProtector.Remember(_machineId);
    }

    public bool LooksEncrypted(byte[] data) => UserDataProtector.LooksProtected(data);

    public byte[] Encrypt(byte[] plaintext) => UserDataProtector.Protect(plaintext, _machineId);

    public byte[] Decrypt(byte[] data) => UserDataProtector.Unprotect(data, _machineId);
}
