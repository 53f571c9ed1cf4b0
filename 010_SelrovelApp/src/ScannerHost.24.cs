using Selrovel.Ui.State;
using Microsoft.Extensions.Hosting;

namespace Selrovel.App;

public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
}
