// Stand-in for FluxCapturer and the Pico capture hardware, which can't be had here. It answers the analyzer's New Capture on the
// pipe QuanoTor_FluxCapturer_ILA_v1 and, for each NEW_CAPTURE, sends the CSV files named on its command line (microseconds,sda,scl)
// as the packets of a new session to the analyzer's pipe QuanoTor_I2CLogicAnalyzer_v1.
using System.Globalization;
using System.IO.Pipes;
using System.Text;

if(args.Length==0){Console.WriteLine("usage: dotnet run --project stubs/FluxCapturer -- capture.csv [more.csv ...]");return;}
var captures=args.Select(ReadCsv).ToList();
int session=-1;
Console.WriteLine($"Serving QuanoTor_FluxCapturer_ILA_v1 with {captures.Count} capture file(s); Ctrl+C stops.");
var next=NewServer();
while(true)
{
    try
    {
        await next.WaitForConnectionAsync();
        using var server=next;next=NewServer(); // the next instance listens before this one closes, so a quick second request is not refused
        using var reader=new StreamReader(server,Encoding.UTF8,false,4096,true);
        using var writer=new StreamWriter(server,new UTF8Encoding(false),4096,true){AutoFlush=true};
        var command=await reader.ReadLineAsync();
        Console.WriteLine($"> {command}");
        if(command=="HELLO"){await writer.WriteLineAsync("OK FC_ILA_BRIDGE_V2 NEW_CAPTURE");continue;}
        if(command!="NEW_CAPTURE"){await writer.WriteLineAsync("ERR UNKNOWN_COMMAND");continue;}
        await writer.WriteLineAsync("OK I2C ARMED");
        session=Math.Max(session+1,(int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds()%int.MaxValue));
        for(int i=0;i<captures.Count;i++)Console.WriteLine($"packet {i+1}: {await SendPacketAsync(session,i+1,captures[i])}");
    }
    catch(Exception ex){Console.WriteLine("error: "+ex.Message);}
}
static NamedPipeServerStream NewServer()=>new("QuanoTor_FluxCapturer_ILA_v1",PipeDirection.InOut,NamedPipeServerStream.MaxAllowedServerInstances,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
static List<string> ReadCsv(string file)=>File.ReadLines(file).Select(l=>l.Trim().Split(',')).Where(p=>p.Length>=3&&double.TryParse(p[0],NumberStyles.Float,CultureInfo.InvariantCulture,out _)).Select(p=>string.Join(',',p[..3])).ToList();
static async Task<string> SendPacketAsync(int session,int packet,List<string> rows)
{
    using var pipe=new NamedPipeClientStream(".","QuanoTor_I2CLogicAnalyzer_v1",PipeDirection.InOut,PipeOptions.Asynchronous);
    await pipe.ConnectAsync(5000);
    using var reader=new StreamReader(pipe,Encoding.UTF8,false,4096,true);
    using var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,true){AutoFlush=true};
    await writer.WriteLineAsync($"PACKET {session} {packet} {rows.Count}");
    foreach(var row in rows)await writer.WriteLineAsync(row);
    await writer.WriteLineAsync("END");
    return await reader.ReadLineAsync()??"(no reply)";
}
