using Microsoft.Win32;

namespace SolriNia.Services;

/// <summary>
/// Configura o Registro do Windows para compatibilidade com executáveis .bin
/// </summary>
public static class RegistrySetup
{
    /// <summary>
    /// Configura o Registro para que o Windows trate arquivos .bin como executáveis.
    /// 
    /// IMPORTANTE: Esta função pode falhar se não houver permissões administrativas,
    /// mas não é crítica - o sistema fallback pode ser usado.
    /// </summary>
    public static void SetupBinExtension()
    {
        // Writing HKCR needs administrator rights. Without them CreateSubKey throws, and the catch
        // below swallows it, leaving the registry unchanged.
        try
        {
            // HKCR\.bin = exefile (e PersistentHandler para .bin rodar como processo)
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(".bin", true))
            {
                // The default value maps .bin to the exefile class. This overwrites any existing
                // association for .bin on the machine.
                key.SetValue("", "exefile");
                key.SetValue("Content Type", "application/x-msdownload");

                // PersistentHandler: CLSID de Executables - Windows trata arquivo como executável nativo
                using (RegistryKey phKey = key.CreateSubKey("PersistentHandler", true))
                {
                    // This fixed GUID is written as given to the PersistentHandler default value.
                    phKey.SetValue("", "{098f2470-bae0-11cd-b579-08002b30bfeb}");
                }
            }
        }
        catch (Exception)
        {
            // Silenciosa - não bloqueia execução
            // O sistema fallback pode ser usado se necessário
        }
    }
}
