// Stand-in for the SerilogTraceListener package: a TraceListener that writes what Trace receives to Serilog's Log.
using System.Diagnostics;
using System.Text;
using Serilog;

namespace SerilogTraceListener;

public class SerilogTraceListener : TraceListener
{
    private readonly StringBuilder _Line = new StringBuilder();

    // Parts written with Write wait for the WriteLine that ends their line.
    public override void Write(string? message)
    {
        _Line.Append(message);
    }

    public override void WriteLine(string? message)
    {
        _Line.Append(message);
        Log.Information("{TraceMessage:l}", _Line.ToString());
        _Line.Clear();
    }
}
