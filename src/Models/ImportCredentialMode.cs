namespace DorviTia.Models;

public enum ImportCredentialMode
{
    CurrentWindowsAccount,
    OneAccountForAll,
    PerDrive
}
