using EVVETEC.Configuration;
using EVVETEC.Installation;
using EVVETEC.Native;
using EVVETEC.Network;

namespace EVVETEC.Application;

public sealed partial class LauncherViewModel : ObservableObject
{
}
