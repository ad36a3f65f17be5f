using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;

internal sealed partial class DebugCapture
{
}
