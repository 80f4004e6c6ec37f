using System.Windows;
using SolriNia.Services;

namespace SolriNia;

public partial class App : Application
{
    /// <summary>
    /// Sem admin, relança elevado (UAC). Se o usuário recusar, segue sem elevação.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        if (!AdminHelper.IsAdmin())
        {
            AdminHelper.RequestElevation();
        }
        base.OnStartup(e);
    }
}
