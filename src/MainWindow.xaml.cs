/*
 * Shows a captured I2C waveform (SDA and SCL transitions), decodes it into START, address, data,
 * ACK and STOP events, and lets the user measure it with two cursors. Samples come from the
 * built-in demo, from an opened .ila or CSV file, or from a named-pipe listener that receives text
 * captures on a thread-pool task and applies them on the UI thread. Pipe updates only set a
 * pending flag; a 33 ms timer then calls Render, which rebuilds the whole canvas each time. Render
 * decodes (cached by sample count), builds the transaction ranges, chooses the view window, builds
 * the idle-compressed display axis and then draws everything. XFromTime and TimeFromX read the
 * axis and scale left by the latest Render, so cursor code relies on a Render having run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace I2CLogicAnalyzer;

public partial class MainWindow : Window
{
    /// <summary>
    /// IlaVersion is the layout written on save; version 1 files, which carry no packet timeline,
    /// still load. MaxFileSamples caps both the sample count and the packet-region count read from
    /// a file.
    /// </summary>
    const int IlaVersion = 2, MaxFileSamples = 5000000; Task? pipeTask;
    /// <summary>
    /// Runs at Background priority about 30 times a second. Pipe updates set waveformRefreshPending
    /// instead of rendering, so a burst of packets is drawn once per tick.
    /// </summary>
    readonly DispatcherTimer waveformRefreshTimer=new(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(33)}; bool waveformRefreshPending;
    void RefreshWaveformIfPending(object? sender,EventArgs e)
    {
        // The flag is cleared before drawing, and Render needs at least two samples to have a span
        // to draw.
        if(!waveformRefreshPending)return;
        waveformRefreshPending=false;
        if(samples.Count>1)Render();
    }
    /// <summary>
    /// Transitions in strictly increasing time order. Import, demo and fresh captures replace the
    /// whole list rather than editing it, so no code should keep a reference to an old list.
    /// </summary>
    List<Sample> samples=new();
    string captureSource="PICO";
    readonly Brush sdaBrush=new SolidColorBrush(Color.FromRgb(77,215,166)), sclBrush=new SolidColorBrush(Color.FromRgb(83,170,249));
    readonly CancellationTokenSource pipeCancellation=new();
    /// <summary>
    /// Each cache stores the samples.Count it was computed for and is reused while the count
    /// matches. Setting a count to -1 forces a fresh decode or frequency measurement after the
    /// samples are replaced.
    /// </summary>
    int decodedSampleCount=-1; List<DecodedEvent>? decodedCache; int frequencySampleCount=-1; string? frequencyCache;
    readonly Stopwatch renderWatch=new(); double lastRenderMs; int renderedFrames;
    /// <summary>
    /// liveSessionId is the session of the current PACKET stream, or -1 when there is none. While
    /// viewingImportedCapture is true, pipe captures and CLEAR leave the opened file untouched.
    /// </summary>
    int liveSessionId=-1; bool viewingImportedCapture;
    /// <summary>
    /// lastPacketId is the highest packet number accepted in the current session.
    /// legacyPacketNumber numbers the regions that come from un-numbered CAPTURE messages.
    /// </summary>
    readonly List<PacketRegion> packetRegions=new(); int lastPacketId; int legacyPacketNumber;
    /// <summary>
    /// focusedTransaction is an index into transactionRanges, or -1 to show all of them. The ranges
    /// are rebuilt on every Render.
    /// </summary>
    bool fitTransaction=true; int focusedTransaction=-1; List<(double Start,double End)> transactionRanges=new();
    bool thermoDemo,liveCapture;
    /// <summary>
    /// viewStartUs and viewEndUs are the actual µs window being drawn. idleSegments maps actual
    /// time onto display time, and a gap longer than 1000 µs is drawn only MaxDisplayedIdleUs wide
    /// when compression is on.
    /// </summary>
    double viewStartUs,viewEndUs; const double MaxDisplayedIdleUs=80.0; readonly List<(double ActualStart,double ActualEnd,double DisplayStart,double DisplayEnd)> idleSegments=new(); double displayStart,displayEnd;
    /// <summary>
    /// draggingCursor is 0 when no cursor is dragged, otherwise 1 or 2. WaveOriginX is the canvas x
    /// where the time axis begins. cursorScale holds the pixels per display µs from the last
    /// Render.
    /// </summary>
    double? cursor1Us,cursor2Us; int draggingCursor; const double WaveOriginX=85; double cursorScale=1.0;

    public MainWindow()
    {
        // The demo is loaded so the window opens with a waveform already drawn.
        InitializeComponent(); Wave.Height=380; LoadDemo();
        waveformRefreshTimer.Tick+=RefreshWaveformIfPending; waveformRefreshTimer.Start();
        // The listener runs off the UI thread until pipeCancellation is cancelled.
        pipeTask=Task.Run(()=>ListenForCapturesAsync(pipeCancellation.Token));
        // Cancelling ends any pending WaitForConnectionAsync, which lets the listener loop exit
        // when the window closes.
        Closed+=(_,_)=>{waveformRefreshTimer.Stop();pipeCancellation.Cancel();};
    }

    void TrimPacketRegions()
    {
        // Drops regions that end before the oldest kept sample, so the packet boxes stay aligned
        // after old samples are cut to the 100000 limit.
        if(samples.Count==0){packetRegions.Clear();return;}
        packetRegions.RemoveAll(p=>p.EndUs<samples[0].Us);
    }

    /// <summary>
    /// Accepts "CAPTURE n" or "PACKET session packet n", with n from 2 to 100000, and the prefix is
    /// matched case-insensitively. For CAPTURE, session and packet stay -1, which later sends the
    /// data down the un-numbered path. For example, "PACKET 3 7 250" gives session 3, packet 7 and
    /// count 250, while "CAPTURE 1" fails the range check.
    /// </summary>
    static bool TryParseIncomingCapture(string? command,out int count,out int session,out int packet)
    {
        count=0;session=-1;packet=-1;
        if(command==null)return false;
        if(command.StartsWith("CAPTURE ",StringComparison.OrdinalIgnoreCase))
        {
            // AsSpan(8) skips the eight characters of "CAPTURE " so that only the count is parsed.
            if(!int.TryParse(command.AsSpan(8),out count))return false;
            return count is>=2 and<=100000;
        }
        if(!command.StartsWith("PACKET ",StringComparison.OrdinalIgnoreCase))return false;
        var parts=command.Split(' ',StringSplitOptions.RemoveEmptyEntries);
        // A PACKET line needs exactly four space-separated tokens, a session of 0 or more and a
        // packet number of 1 or more.
        if(parts.Length!=4||!int.TryParse(parts[1],out session)||session<0||!int.TryParse(parts[2],out packet)||packet<1||!int.TryParse(parts[3],out count))return false;
        return count is>=2 and<=100000;
    }

    /// <summary>
    /// Serves one command per connection: a single-instance server waits for a client, reads one
    /// line, sends one reply line and is disposed, and then a fresh server is created. Cancellation
    /// ends the loop. Any other failure waits one second before the server is recreated.
    /// </summary>
    async Task ListenForCapturesAsync(CancellationToken cancellation)
    {
        while(!cancellation.IsCancellationRequested)
        {
            try
            {
                using var server=new NamedPipeServerStream("QuanoTor_I2CLogicAnalyzer_v1",PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellation);
                // Both reader and writer leave the pipe open because the server's using block
                // disposes it. The writer's UTF-8 encoding has no BOM, so a reply starts directly
                // with its text.
                using var reader=new StreamReader(server,Encoding.UTF8,false,4096,true);
                using var writer=new StreamWriter(server,new UTF8Encoding(false),4096,true){AutoFlush=true};
                var command=await reader.ReadLineAsync(cancellation);
                // CLEAR is answered with OK CLEAR even when an imported file blocks the clear.
                if(string.Equals(command,"CLEAR",StringComparison.OrdinalIgnoreCase))
                {
                    await Dispatcher.InvokeAsync(()=>
                    {
                        if(viewingImportedCapture)return;
                        samples.Clear();packetRegions.Clear();legacyPacketNumber=0;
                        liveSessionId=-1;lastPacketId=0;
                        waveformRefreshPending=false;
                        ClearWaveform();
                    });
                    await writer.WriteLineAsync("OK CLEAR");
                    continue;
                }
                // After the header the client sends count lines of "µs,sda,scl", for example
                // "12.5,1,0", followed by a line reading END.
                if(TryParseIncomingCapture(command,out int incomingCount,out var session,out var packet))
                {
                    var rows=new List<Sample>(incomingCount);
                    try
                    {
                        for(int i=0;i<incomingCount;i++)
                        {
                            var row=await reader.ReadLineAsync(cancellation);
                            if(row==null)throw new InvalidDataException("Capture ended early");
                            var p=row.Split(',');
                            // A row must have exactly three fields, a finite non-negative time
                            // parsed with the invariant culture, SDA and SCL of 0 or 1, and a time
                            // later than the previous row.
                            if(p.Length!=3||!double.TryParse(p[0],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var us)||!double.IsFinite(us)||us<0||!int.TryParse(p[1],out var sda)||sda is<0 or>1||!int.TryParse(p[2],out var scl)||scl is<0 or>1||(rows.Count>0&&us<=rows[^1].Us))throw new InvalidDataException($"Invalid transition at row {i+1}");
                            rows.Add(new Sample(us,sda,scl));
                        }
                        if(await reader.ReadLineAsync(cancellation)!="END")throw new InvalidDataException("Missing END marker");
                    }
                    catch(InvalidDataException error){await writer.WriteLineAsync($"ERR {error.Message}");continue;}
                    // All changes to samples and the related fields happen on the UI thread, so
                    // Render never sees a list that is half updated.
                    await Dispatcher.InvokeAsync(()=>
                    {
                        if(viewingImportedCapture)return;
                        // packet is at least 1 only for a PACKET command, because the parser
                        // leaves it at -1 for CAPTURE.
                        if(packet>0)
                        {
                            // A new session id starts an empty timeline and resets the cursors and
                            // the transaction focus.
                            if(session!=liveSessionId)
                            {
                                samples.Clear();packetRegions.Clear();legacyPacketNumber=0;
                                liveSessionId=session;lastPacketId=0;cursor1Us=cursor2Us=null;focusedTransaction=-1;
                            }
                            // A packet whose number is not above lastPacketId, such as a repeat or
                            // one that arrives out of order, adds no samples. The flags below
                            // still change and the client still gets an OK.
                            if(packet>lastPacketId)
                            {
                                // Only rows later than the current last sample are appended, which
                                // keeps the times strictly increasing when packets overlap. For
                                // example, with a last sample at 500 and rows at 480, 490 and 510,
                                // only 510 is added.
                                foreach(var sample in rows)if(samples.Count==0||sample.Us>samples[^1].Us)samples.Add(sample);
                                // The region covers the whole packet span, including rows skipped
                                // as overlap, and is kept only if that span reaches the oldest
                                // sample.
                                if(samples.Count>0&&rows[^1].Us>=samples[0].Us)packetRegions.Add(new PacketRegion(packet,rows[0].Us,rows[^1].Us));
                                lastPacketId=packet;
                                // Keeps at most the newest 100000 transitions by removing the
                                // oldest.
                                if(samples.Count>100000)samples.RemoveRange(0,samples.Count-100000);
                            }
                        }
                        else if(liveCapture&&!thermoDemo&&samples.Count>0&&rows[0].Us>samples[^1].Us)
                        {
                            // A later capture continues the current live waveform, so it is appended.
                            samples.AddRange(rows);
                            // Un-numbered captures are numbered 1, 2, 3 and so on within this
                            // running waveform.
                            packetRegions.Add(new PacketRegion(++legacyPacketNumber,rows[0].Us,rows[^1].Us));
                            if(samples.Count>100000)samples.RemoveRange(0,samples.Count-100000);
                            // Leaves session mode, and because sessions are 0 or more, any later
                            // PACKET command then starts a new timeline.
                            liveSessionId=-1;lastPacketId=0;
                        }
                        else
                        {
                            // A newly captured physical waveform starts a fresh timeline.
                            samples=rows;packetRegions.Clear();legacyPacketNumber=1;
                            packetRegions.Add(new PacketRegion(1,rows[0].Us,rows[^1].Us));
                            cursor1Us=cursor2Us=null;focusedTransaction=-1;
                            liveSessionId=-1;lastPacketId=0;
                        }
                        // Removes regions that fall before the oldest kept sample.
                        TrimPacketRegions();
                        // Invalidates both caches and marks the source as live. Drawing is left to
                        // the refresh timer.
                        decodedSampleCount=frequencySampleCount=-1;thermoDemo=false;liveCapture=true;
                        waveformRefreshPending=true;
                    });
                    // TRANSACTIONS is read from the last completed Render, which runs later on the
                    // timer and so does not yet include this capture.
                    await writer.WriteLineAsync($"OK SESSION={liveSessionId} PACKET={lastPacketId} SAMPLES={samples.Count} TRANSACTIONS={transactionRanges.Count}");
                    continue;
                }
                if(string.Equals(command,"STATUS",StringComparison.OrdinalIgnoreCase))
                {
                    // samples is only read on the UI thread, so the count is fetched through the
                    // dispatcher.
                    int count=await Dispatcher.InvokeAsync(()=>samples.Count);
                    await writer.WriteLineAsync($"OK CONNECTED SESSION={liveSessionId} LAST_PACKET={lastPacketId} SAMPLES={count} TRANSACTIONS={transactionRanges.Count}");
                    continue;
                }
                // This also covers a null command, when the client disconnects without sending a
                // line.
                await writer.WriteLineAsync("ERR UNKNOWN_COMMAND");
            }
            catch(OperationCanceledException) when(cancellation.IsCancellationRequested){break;}
            catch(Exception){await Task.Delay(1000,cancellation).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);}
        }
    }

    /// <summary>
    /// Everything is parsed into local lists and committed to the fields only after validation
    /// succeeds, so a file that fails to load leaves the current waveform and packets untouched.
    /// </summary>
    async void OpenClick(object s,RoutedEventArgs e)
    {
        var dialog=new Microsoft.Win32.OpenFileDialog{Filter="ILA capture (*.ila)|*.ila|Capture CSV (*.csv)|*.csv|All files (*.*)|*.*"};
        if(dialog.ShowDialog()!=true)return;
        try
        {
            var loaded=new List<Sample>();
            var regions=new List<PacketRegion>();
            bool savedPackets=false;
            // The format is chosen only by extension, and any file not ending in .ila is parsed as
            // CSV.
            bool binary=string.Equals(System.IO.Path.GetExtension(dialog.FileName),".ila",StringComparison.OrdinalIgnoreCase);
            if(binary)
            {
                using var stream=File.OpenRead(dialog.FileName);
                using var reader=new BinaryReader(stream,Encoding.UTF8);
                // The layout is a 32-bit marker, an int32 version, an int64 DateTime, a double
                // (read and ignored), an int32 count, and then count records of a double time and
                // one level byte, 9 bytes each. Version 2 adds an int32 region count followed by
                // 20-byte entries.
                if(reader.ReadUInt32()!=0x314C4049) throw new FormatException("Not an ILA capture file.");
                var version=reader.ReadInt32(); if(version is not 1 and not IlaVersion) throw new FormatException("Unsupported ILA file version.");
                _=DateTime.FromBinary(reader.ReadInt64()); _=reader.ReadDouble();
                // The byte check uses long arithmetic and runs before any allocation. For example,
                // a count of 1000 needs at least 9000 remaining bytes.
                int count=reader.ReadInt32(); if(count<2||count>MaxFileSamples||stream.Length-stream.Position<count*9L) throw new FormatException("Invalid capture size or truncated file.");
                loaded.Capacity=count;
                for(int i=0;i<count;i++)
                {
                    var us=reader.ReadDouble(); var raw=reader.ReadByte();
                    // Bit 0 of the level byte is SDA and bit 1 is SCL, so values above 3 are
                    // invalid. For example, raw 2 gives SDA 0 and SCL 1.
                    if(!double.IsFinite(us)||us<0||raw>3||(i>0&&us<=loaded[^1].Us)) throw new FormatException($"Invalid sample {i+1}.");
                    loaded.Add(new Sample(us,raw&1,raw>>1&1));
                }
                if(version==IlaVersion)
                {
                    if(stream.Length-stream.Position<4)throw new FormatException("Missing packet timeline metadata.");
                    int regionCount=reader.ReadInt32();
                    // Each entry is an int32 number and two doubles, 20 bytes, and the remaining
                    // length must match exactly, so trailing bytes reject the file.
                    if(regionCount<0||regionCount>MaxFileSamples||stream.Length-stream.Position!=regionCount*20L)throw new FormatException("Invalid packet timeline metadata.");
                    for(int i=0;i<regionCount;i++)
                    {
                        int number=reader.ReadInt32();double start=reader.ReadDouble(),end=reader.ReadDouble();
                        // Numbers must be positive, each end no earlier than its start, and starts
                        // in non-decreasing order.
                        if(number<=0||!double.IsFinite(start)||!double.IsFinite(end)||start<0||end<start||(i>0&&start<regions[^1].StartUs))throw new FormatException("Invalid packet timeline entry.");
                        regions.Add(new PacketRegion(number,start,end));
                    }
                    savedPackets=regionCount>0;
                }
                else if(stream.Position!=stream.Length) throw new FormatException("Invalid legacy ILA file length.");
            }
            else foreach(var line in File.ReadLines(dialog.FileName))
            {
                // Lines with fewer than three fields or a non-numeric first field, such as headers
                // or blank lines, are skipped. Once the time parses, bad levels or a time that
                // does not increase abort the load. Extra columns are ignored.
                var parts=line.Trim().Split(','); if(parts.Length<3||!double.TryParse(parts[0],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var us)) continue;
                if(!int.TryParse(parts[1],out var sda)||!int.TryParse(parts[2],out var scl)||sda is<0 or>1||scl is<0 or>1) throw new FormatException("SDA and SCL must be 0 or 1.");
                if(loaded.Count>0&&us<=loaded[^1].Us) throw new FormatException("Timestamps must be strictly increasing.");
                loaded.Add(new Sample(us,sda,scl));
            }
            // Both formats need at least two samples.
            if(loaded.Count<2)throw new FormatException("At least two timestamped records are required.");
            samples=loaded; decodedSampleCount=frequencySampleCount=-1;
            packetRegions.Clear();legacyPacketNumber=0;
            if(savedPackets)packetRegions.AddRange(regions);
            else
            {
                // Without saved regions, packets are rebuilt from the decode. Each START up to the
                // next STOP becomes one numbered region, and an unfinished one runs to the last
                // sample.
                var events=Decode();
                double? start=null; int number=0;
                foreach(var evt in events)
                {
                    // A repeated start also has Kind START but is ignored while a region is open.
                    if(evt.Kind=="START"&&start==null)start=evt.StartUs;
                    if(evt.Kind=="STOP"&&start!=null){packetRegions.Add(new PacketRegion(++number,start.Value,evt.EndUs));start=null;}
                }
                if(start!=null)packetRegions.Add(new PacketRegion(++number,start.Value,samples[^1].Us));
            }
            cursor1Us=cursor2Us=null;focusedTransaction=-1;
            thermoDemo=false;
            // Marking the view as imported makes the pipe listener ignore captures until New
            // Capture or Clear.
            liveCapture=false;captureSource=binary?"ILA FILE":"CSV FILE";viewingImportedCapture=true;waveformRefreshPending=false;
            Render();
        }
        catch(Exception ex){MessageBox.Show(ex.Message,"Unable to open capture",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }
    /// <summary>
    /// Writes the version-IlaVersion layout that OpenClick reads: marker, version, UTC timestamp, a
    /// 0.0 double and the count. Then come 9-byte samples with SDA in bit 0 and SCL in bit 1, and
    /// finally the region count and 20-byte regions.
    /// </summary>
    void SaveClick(object s,RoutedEventArgs e)
    {
        if(samples.Count<2){MessageBox.Show("There is no waveform to save.","Save Capture");return;}
        var dialog=new Microsoft.Win32.SaveFileDialog{Filter="ILA capture (*.ila)|*.ila",DefaultExt=".ila",FileName=$"I2C_{DateTime.Now:yyyyMMdd_HHmmss}.ila"};
        if(dialog.ShowDialog()!=true)return;
        try
        {
            using var stream=File.Create(dialog.FileName); using var writer=new BinaryWriter(stream,Encoding.UTF8);
            writer.Write(0x314C4049u); writer.Write(IlaVersion); writer.Write(DateTime.UtcNow.ToBinary()); writer.Write(0.0); writer.Write(samples.Count);
            foreach(var sample in samples){writer.Write(sample.Us);writer.Write((byte)(sample.Sda|(sample.Scl<<1)));}
            writer.Write(packetRegions.Count);
            foreach(var packet in packetRegions){writer.Write(packet.Number);writer.Write(packet.StartUs);writer.Write(packet.EndUs);}
            Status.Text=$"Saved {samples.Count} waveform transitions to {dialog.FileName}";
        }
        catch(Exception ex){MessageBox.Show(ex.Message,"Unable to save capture",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
    /// <summary>
    /// Each request uses a new connection to the local machine: connect within 1500 ms, write one
    /// line and read one reply line. A closed pipe is reported as ERR FC_DISCONNECTED.
    /// </summary>
    static async Task<string> RequestFcIlaAsync(string command,CancellationToken cancellation)
    {
        using var pipe=new NamedPipeClientStream(".","QuanoTor_FluxCapturer_ILA_v1",PipeDirection.InOut,PipeOptions.Asynchronous);
        await pipe.ConnectAsync(1500,cancellation); using var reader=new StreamReader(pipe,Encoding.UTF8,false,4096,true);
        using var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,true){AutoFlush=true}; await writer.WriteLineAsync(command);
        return await reader.ReadLineAsync(cancellation)??"ERR FC_DISCONNECTED";
    }
    /// <summary>
    /// Sends a HELLO handshake that must match an exact reply, then NEW_CAPTURE. Both requests
    /// share one 7-second timeout, and the button stays disabled until they finish.
    /// </summary>
    async void NewCaptureClick(object s,RoutedEventArgs e)
    {
        NewCaptureButton.IsEnabled=false;
        try
        {
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(7));
            var hello=await RequestFcIlaAsync("HELLO",timeout.Token);
            if(hello!="OK FC_ILA_BRIDGE_V2 NEW_CAPTURE")
                throw new IOException(hello=="ERR UNKNOWN_COMMAND"
                    ? "An older FluxCapturer is running. Close Serial Flux and CAN Coyote X7, stop any remaining FluxCapturer.exe process, then launch the rebuilt FC."
                    : "Incompatible FluxCapturer bridge: "+hello);
            // Live mode is restored before the capture is armed, so the listener accepts the
            // capture that follows instead of ignoring it as an imported view.
            captureSource="PICO";
            viewingImportedCapture=false;
            var reply=await RequestFcIlaAsync("NEW_CAPTURE",timeout.Token);
            // Any of these four reply prefixes, matched case-insensitively, counts as success.
            bool accepted=reply.StartsWith("OK I2C CAPTURE STARTED",StringComparison.OrdinalIgnoreCase)||
                          reply.StartsWith("OK I2C NEW CAPTURE",StringComparison.OrdinalIgnoreCase)||
                          reply.StartsWith("OK I2C ARMED",StringComparison.OrdinalIgnoreCase)||
                          reply.StartsWith("OK LOGIC I2C ARMED",StringComparison.OrdinalIgnoreCase);
            if(!accepted)throw new IOException(reply);
            Status.Text="New capture armed: "+reply;
        }
        catch(Exception ex){MessageBox.Show("Unable to start new capture: "+ex.Message,"New Capture",MessageBoxButton.OK,MessageBoxImage.Warning);}
        finally{NewCaptureButton.IsEnabled=true;}
    }
    void DemoClick(object s,RoutedEventArgs e)=>LoadDemo();
    void ClearClick(object s,RoutedEventArgs e)=>ClearWaveform();
    /// <summary>
    /// Resets every piece of waveform state and leaves import mode so the pipe can fill the view
    /// again. samples is emptied before the zoom slider is reset, so ZoomChanged does not render.
    /// </summary>
    void ClearWaveform()
    {
        viewingImportedCapture=false;captureSource="PICO";
        waveformRefreshPending=false;decodedSampleCount=-1;frequencySampleCount=-1;
        samples.Clear();packetRegions.Clear();legacyPacketNumber=0;thermoDemo=liveCapture=false;viewStartUs=viewEndUs=0;
        Wave.Children.Clear();TimelineWave?.Children.Clear();cursor1Us=cursor2Us=null;draggingCursor=0;
        focusedTransaction=-1;transactionRanges.Clear();UpdateCursorReadout();Wave.Width=1000;ZoomSlider.Value=1;Scroller.ScrollToHorizontalOffset(0);
        Status.Text="No waveform loaded";UpdateCaptureSource();
    }
    /// <summary>
    /// Checks in this order: empty, demo, live, and otherwise the file-type text in captureSource.
    /// </summary>
    void UpdateCaptureSource()
    {
        if(samples.Count<2)
        {
            SourceIndicatorText.Text="EMPTY";
            SourceIndicatorBorder.Background=new SolidColorBrush(Color.FromRgb(70,78,90));
        }
        else if(thermoDemo)
        {
            SourceIndicatorText.Text="DEMO";
            SourceIndicatorBorder.Background=new SolidColorBrush(Color.FromRgb(110,77,155));
        }
        else if(liveCapture)
        {
            SourceIndicatorText.Text="PICO LIVE";
            SourceIndicatorBorder.Background=new SolidColorBrush(Color.FromRgb(28,116,89));
        }
        else
        {
            SourceIndicatorText.Text=captureSource;
            SourceIndicatorBorder.Background=new SolidColorBrush(Color.FromRgb(50,92,155));
        }
    }
    void ZoomChanged(object s,RoutedPropertyChangedEventArgs<double> e){if(Wave!=null&&samples.Count>1)Render();}
    void ShowAllClick(object s,RoutedEventArgs e)
    {
        focusedTransaction=-1; ResetCursorsForView(); ZoomSlider.Value=1; Render();
    }
    void PreviousTransactionClick(object s,RoutedEventArgs e)
    {
        if(transactionRanges.Count==0)return;
        // From the "all" view the first transaction is chosen; otherwise it steps back and stops
        // at index 0.
        focusedTransaction=focusedTransaction<0?0:Math.Max(0,focusedTransaction-1);
        ResetCursorsForView(); ZoomSlider.Value=1; Render();
    }
    void NextTransactionClick(object s,RoutedEventArgs e)
    {
        if(transactionRanges.Count==0)return;
        // From the "all" view this also goes to the first transaction, then steps forward and
        // stops at the last.
        focusedTransaction=focusedTransaction<0?0:Math.Min(transactionRanges.Count-1,focusedTransaction+1);
        ResetCursorsForView(); ZoomSlider.Value=1; Render();
    }
    void ResetCursorsForView()
    {
        cursor1Us=null;cursor2Us=null;draggingCursor=0;
    }
    /// <summary>
    /// Pairs each START with the next STOP. Repeated starts, which also have Kind START, do not
    /// split a range, and an unclosed range ends at the last sample. For example, START, ADDRESS,
    /// ACK, STOP, START, ADDRESS gives two ranges, the second ending at the last sample. A focus
    /// index past the new count falls back to -1.
    /// </summary>
    void BuildTransactionRanges(List<DecodedEvent> events)
    {
        transactionRanges.Clear();
        double? start=null;
        foreach(var item in events)
        {
            if(item.Kind=="START"&&start==null)start=item.StartUs;
            if(item.Kind=="STOP"&&start!=null)
            {
                transactionRanges.Add((start.Value,item.EndUs));
                start=null;
            }
        }
        if(start!=null)transactionRanges.Add((start.Value,samples[^1].Us));
        if(focusedTransaction>=transactionRanges.Count)focusedTransaction=-1;
        if(TransactionPosition!=null)
            TransactionPosition.Text=focusedTransaction<0?$"All ({transactionRanges.Count})":$"{focusedTransaction+1}/{transactionRanges.Count}";
    }
    void CompressIdleChanged(object? s,RoutedEventArgs? e){if(Wave!=null&&samples.Count>1)Render();}
    void FitChanged(object s,RoutedEventArgs e){fitTransaction=FitCheck.IsChecked==true;if(FitMenu!=null)FitMenu.IsChecked=fitTransaction;if(samples.Count>1)Render();}


    /// <summary>
    /// Builds a synthetic two-transaction waveform with one time step every 1.25 µs. The first
    /// writes 0x90 and 0x00, which decodes as "ADDR 0x48 W" and "DATA 0x00". A repeated start then
    /// reads 0x19 and 0xB0, NACKs the last byte and ends with a STOP.
    /// </summary>
    void LoadDemo()
    {
        viewingImportedCapture=false;captureSource="DEMO";cursor1Us=cursor2Us=null;focusedTransaction=-1;
        thermoDemo=true;liveCapture=false;
        packetRegions.Clear();legacyPacketNumber=0;
        samples=new List<Sample>{new(0,1,1)};double t=0;int sda=1,scl=1;
        // Time always advances, but a sample is recorded only when a level changes. For example,
        // Start's first Step(1,1) at t=1.25 adds nothing and the SDA fall at t=2.5 is the START.
        void Step(int d,int c,double delta=1.25){t+=delta;if(d==sda&&c==scl)return;sda=d;scl=c;samples.Add(new Sample(t,sda,scl));}
        void Start(){Step(1,1);Step(0,1);Step(0,0);}
        // Sends bits MSB first: SDA is set while SCL is low, then SCL is pulsed high and low. The
        // ninth bit is the ACK, 0 when ack is true.
        void Byte(int value,bool ack){for(int i=7;i>=0;i--){int bit=(value>>i)&1;Step(bit,0);Step(bit,1);Step(bit,0);}int ackBit=ack?0:1;Step(ackBit,0);Step(ackBit,1);Step(ackBit,0);}
        // Step(1,0) then Step(1,1) raises SDA while SCL is low and then raises SCL, so no STOP
        // occurs and the next Start() is decoded as a RESTART.
        Start();Byte(0x90,true);Byte(0,true);Step(1,0);Step(1,1);
        // The final Step(0,1) then Step(1,1) raises SDA while SCL is high, which is the STOP.
        Start();Byte(0x91,true);Byte(0x19,true);Byte(0xB0,false);Step(0,0);Step(0,1);Step(1,1);
        Render();
    }
    /// <summary>
    /// Every gap between consecutive transitions inside the view becomes one segment. When
    /// compression is on and no transaction is focused, a gap longer than 1000 µs is drawn 80 µs
    /// wide. For example, with a view of 0 to 3020 and samples at 0, 10, 3010 and 3020, the
    /// segments map to display 0-10, 10-90 and 90-100.
    /// </summary>
    void BuildDisplayAxis()
    {
        idleSegments.Clear();
        double cursorActual=viewStartUs,cursorDisplay=viewStartUs;
        bool compress=CompressIdleCheck?.IsChecked==true&&focusedTransaction<0;
        foreach(var sample in samples)
        {
            // Samples at or before the current position, including the one at viewStartUs, add no
            // segment.
            if(sample.Us<=cursorActual)continue;
            double actualNext=Math.Min(sample.Us,viewEndUs);
            if(actualNext<=cursorActual)break;
            double actualDuration=actualNext-cursorActual;
            double displayDuration=compress&&actualDuration>1000?MaxDisplayedIdleUs:actualDuration;
            idleSegments.Add((cursorActual,actualNext,cursorDisplay,cursorDisplay+displayDuration));
            cursorDisplay+=displayDuration;cursorActual=actualNext;
            if(cursorActual>=viewEndUs)break;
        }
        // Any remainder up to viewEndUs is added without compression.
        if(cursorActual<viewEndUs)
        {
            double duration=viewEndUs-cursorActual;
            idleSegments.Add((cursorActual,viewEndUs,cursorDisplay,cursorDisplay+duration));
            cursorDisplay+=duration;
        }
        // Display time starts at viewStartUs, so the two axes agree at the left edge.
        displayStart=viewStartUs; displayEnd=cursorDisplay;
    }
    /// <summary>
    /// Interpolates linearly inside the segment that contains us, and shifts times outside the view
    /// by a plain offset. With segment 10-3010 shown as 10-90, us=1510 maps to 10+1500*80/3000=50.
    /// Every segment has a positive width, so the division is defined.
    /// </summary>
    double DisplayTime(double us)
    {
        if(us<=viewStartUs)return displayStart+(us-viewStartUs);
        foreach(var segment in idleSegments)
            if(us<=segment.ActualEnd)return segment.DisplayStart+(us-segment.ActualStart)*(segment.DisplayEnd-segment.DisplayStart)/(segment.ActualEnd-segment.ActualStart);
        return displayEnd+(us-viewEndUs);
    }
    /// <summary>
    /// Inverse of DisplayTime: with the same segment, display 50 maps back to 10+40*3000/80=1510.
    /// </summary>
    double ActualTime(double displayUs)
    {
        if(displayUs<=displayStart)return viewStartUs+(displayUs-displayStart);
        foreach(var segment in idleSegments)
            if(displayUs<=segment.DisplayEnd)return segment.ActualStart+(displayUs-segment.DisplayStart)*(segment.ActualEnd-segment.ActualStart)/(segment.DisplayEnd-segment.DisplayStart);
        return viewEndUs+(displayUs-displayEnd);
    }
    /// <summary>
    /// The order matters. The decode feeds the transaction ranges, and the ranges pick the view
    /// window. The window builds the display axis, and the axis and cursorScale must be set before
    /// any drawing that calls XFromTime.
    /// </summary>
    void Render()
    {
        if(samples.Count<2)return;
        renderWatch.Restart();UpdateCaptureSource();
        Wave.Children.Clear();TimelineWave.Children.Clear();TimelineWave.Visibility=TimelineCheck?.IsChecked==true?Visibility.Visible:Visibility.Collapsed;TimelineLabelPanel.Visibility=TimelineWave.Visibility;
        var events=GetDecodedEvents();
        BuildTransactionRanges(events);
        double chartStart=samples[0].Us, chartEnd=samples[^1].Us;
        viewStartUs=chartStart; viewEndUs=chartEnd;
        if(focusedTransaction>=0&&focusedTransaction<transactionRanges.Count)
        {
            var focus=transactionRanges[focusedTransaction];
            // A focused transaction gets padding of 6% of its span, at least 8 µs. For example,
            // 100 to 300 pads by 12, giving 88 to 312, clamped to the capture.
            double padding=Math.Max(8,(focus.End-focus.Start)*0.06);
            viewStartUs=Math.Max(chartStart,focus.Start-padding);
            viewEndUs=Math.Min(chartEnd,focus.End+padding);
        }
        else if(fitTransaction&&events.Count>0)
        {
            // Fit mode spans from the first decoded event to the last, padded by 3.5% with a
            // minimum of 4 µs.
            var transactionStart=events[0].StartUs; var transactionEnd=events[^1].EndUs;
            double padding=Math.Max(4,(transactionEnd-transactionStart)*0.035);
            viewStartUs=Math.Max(chartStart,transactionStart-padding);
            viewEndUs=Math.Min(chartEnd,transactionEnd+padding);
        }
        BuildDisplayAxis();
        double displayedUs=Math.Max(1,displayEnd-displayStart);
        // Pixels per display µs fit the span into the viewport minus 115 px (at least 900 px),
        // times the zoom. For example, 500 µs in a 1115 px viewport gives 2 px/µs at zoom 1, and
        // the canvas becomes 1140 px wide.
        double scale=(Math.Max(900,Scroller.ActualWidth-115)/displayedUs)*ZoomSlider.Value;
        Wave.Width=Math.Max(980,displayedUs*scale+140);
        TimelineWave.Width=Wave.Width;
        cursorScale=scale;
        DrawPacketRow();
        DrawChannel(0,96,sdaBrush,scale,viewStartUs);DrawChannel(1,196,sclBrush,scale,viewStartUs);
        DrawDecodedEvents(events,scale,viewStartUs);
        DrawAddressNackStatus(events);
        DrawIdleGapAnnotations();
        DrawPacketTimeline();
        DrawCursors(scale);
        renderWatch.Stop();lastRenderMs=renderWatch.Elapsed.TotalMilliseconds;renderedFrames++;
        Status.Text=$"SCL: {MeasureSclFrequency()} · {samples.Count} transitions · {chartEnd-chartStart:F2} µs · {events.Count} events · {(thermoDemo?"reconstructed demo":liveCapture?"Pico live capture":"saved capture")} · draw {lastRenderMs:F0} ms";
    }
    /// <summary>
    /// Draws each packet as a rounded box at y 34, clipped to the view and to the canvas. The label
    /// is centred but never starts left of the box.
    /// </summary>
    void DrawPacketRow()
    {
        if(packetRegions.Count==0)return;
        var packetBrush=new SolidColorBrush(Color.FromRgb(124,187,255));
        foreach(var packet in packetRegions)
        {
            if(packet.EndUs<viewStartUs||packet.StartUs>viewEndUs)continue;
            double left=XFromTime(Math.Max(viewStartUs,packet.StartUs));
            double right=XFromTime(Math.Min(viewEndUs,packet.EndUs));
            if(right<WaveOriginX||left>Wave.Width)continue;
            left=Math.Max(WaveOriginX,left);right=Math.Min(Wave.Width,right);
            if(right<=left)continue;
            var box=new Rectangle{Width=Math.Max(1,right-left),Height=19,Fill=new SolidColorBrush(Color.FromArgb(65,83,170,249)),Stroke=packetBrush,StrokeThickness=.8,RadiusX=3,RadiusY=3,IsHitTestVisible=false};
            Canvas.SetLeft(box,left);Canvas.SetTop(box,34);Wave.Children.Add(box);
            var label=new TextBlock{Text=$"#{packet.Number}",Foreground=Brushes.White,FontFamily=new FontFamily("Consolas"),FontSize=12,FontWeight=FontWeights.SemiBold,IsHitTestVisible=false};
            label.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));
            double labelLeft=Math.Max(left,left+(right-left-label.DesiredSize.Width)/2);
            Canvas.SetLeft(label,labelLeft);Canvas.SetTop(label,35);Wave.Children.Add(label);
        }
    }

    /// <summary>
    /// Decode always emits a byte event immediately followed by its ACK or NACK. A NACK right after
    /// an ADDRESS event therefore marks an address that was not acknowledged. The badge is kept
    /// inside the canvas.
    /// </summary>
    void DrawAddressNackStatus(List<DecodedEvent> events)
    {
        for(int i=1;i<events.Count;i++)
        {
            var nack=events[i];var address=events[i-1];
            if(nack.Kind!="NACK"||address.Kind!="ADDRESS"||nack.EndUs<viewStartUs||nack.StartUs>viewEndUs)continue;
            double center=XFromTime((nack.StartUs+nack.EndUs)/2);
            if(center<WaveOriginX||center>Wave.Width-15)continue;
            var label=new TextBlock{Text="ADDR NACK",Foreground=Brushes.White,FontFamily=new FontFamily("Consolas"),FontSize=12,FontWeight=FontWeights.SemiBold,IsHitTestVisible=false};
            label.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));
            double width=label.DesiredSize.Width+20;double left=Math.Max(WaveOriginX,Math.Min(Wave.Width-width,center-width/2));
            var fill=new Rectangle{Width=width,Height=19,Fill=new SolidColorBrush(Color.FromArgb(110,185,61,61)),Stroke=Brushes.IndianRed,StrokeThickness=.8,RadiusX=3,RadiusY=3,IsHitTestVisible=false};
            Canvas.SetLeft(fill,left);Canvas.SetTop(fill,300);Wave.Children.Add(fill);
            Canvas.SetLeft(label,left+10);Canvas.SetTop(label,300+(19-label.DesiredSize.Height)/2);Wave.Children.Add(label);
        }
    }

    void TimelineChanged(object s,RoutedEventArgs e){if(Wave!=null&&samples.Count>1)Render();}
    /// <summary>
    /// Marks each packet start inside the view with a dashed tick and the time since the first
    /// region in the list, even when that region is outside the view. For example, a dt of 2500 µs
    /// shows "2.500 ms".
    /// </summary>
    void DrawPacketTimeline()
    {
        if(TimelineCheck?.IsChecked!=true||packetRegions.Count==0){TimelineWave.Visibility=Visibility.Collapsed;TimelineLabelPanel.Visibility=Visibility.Collapsed;return;}
        TimelineWave.Visibility=Visibility.Visible;TimelineLabelPanel.Visibility=Visibility.Visible;
        var detailBrush=new SolidColorBrush(Color.FromRgb(155,182,213));
        TimelineWave.Children.Add(new Line{X1=WaveOriginX,X2=TimelineWave.Width,Y1=22,Y2=22,Stroke=detailBrush,StrokeThickness=.8,Opacity=.65,IsHitTestVisible=false});
        double firstPacketStart=packetRegions[0].StartUs;
        double[] labelRightEdges=new double[3];
        foreach(var packet in packetRegions)
        {
            if(packet.StartUs<viewStartUs||packet.StartUs>viewEndUs)continue;
            double x=XFromTime(packet.StartUs);if(x<WaveOriginX||x>TimelineWave.Width)continue;
            TimelineWave.Children.Add(new Line{X1=x,X2=x,Y1=0,Y2=22,Stroke=detailBrush,StrokeThickness=1,StrokeDashArray=new DoubleCollection{3,2},IsHitTestVisible=false});
            double dt=packet.StartUs-firstPacketStart;
            string elapsed=dt>=1e6?$"{dt/1e6:F3} s":$"{dt/1e3:F3} ms";
            var label=new TextBlock{Text=elapsed,Foreground=detailBrush,FontFamily=new FontFamily("Consolas"),FontSize=11,IsHitTestVisible=false};
            label.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));
            double labelLeft=Math.Max(WaveOriginX,Math.Min(TimelineWave.Width-label.DesiredSize.Width,x-2));
            int row=-1;
            // Labels use the first of three rows where they begin at least 4 px after that row's
            // last label. A label that fits no row is dropped, but its tick is still drawn.
            for(int candidate=0;candidate<3;candidate++)if(labelLeft>=labelRightEdges[candidate]+4){row=candidate;break;}
            if(row<0)continue;
            labelRightEdges[row]=labelLeft+label.DesiredSize.Width;
            Canvas.SetLeft(label,labelLeft);Canvas.SetTop(label,28+row*18);TimelineWave.Children.Add(label);
        }
    }
    /// <summary>
    /// Only gaps that were actually compressed, longer than 1000 µs and drawn shorter, get a dashed
    /// line at their midpoint and a label with the real duration.
    /// </summary>
    void DrawIdleGapAnnotations()
    {
        if(CompressIdleCheck?.IsChecked!=true||focusedTransaction>=0)return;
        foreach(var segment in idleSegments)
        {
            double actualDuration=segment.ActualEnd-segment.ActualStart;
            double displayDuration=segment.DisplayEnd-segment.DisplayStart;
            if(actualDuration<=1000||displayDuration>=actualDuration-0.001)continue;
            double actualMid=(segment.ActualStart+segment.ActualEnd)/2;
            double x=XFromTime(actualMid); if(x<WaveOriginX||x>Wave.Width-15)continue;
            var highlight=Brushes.Goldenrod;
            Wave.Children.Add(new Line{X1=x,X2=x,Y1=72,Y2=357,Stroke=highlight,StrokeThickness=1.2,StrokeDashArray=new DoubleCollection{3,3},Opacity=.8,IsHitTestVisible=false});
            string actualText=actualDuration>=1e6?$"{actualDuration/1e6:F3} s":actualDuration>=1000?$"{actualDuration/1000:F2} ms":$"{actualDuration:F1} µs";
            var label=new TextBlock{Text=actualText,Foreground=highlight,FontFamily=new FontFamily("Consolas"),FontSize=12,FontWeight=FontWeights.SemiBold,Background=new SolidColorBrush(Color.FromRgb(32,39,53)),IsHitTestVisible=false};
            label.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));
            Canvas.SetLeft(label,Math.Max(WaveOriginX,x-label.DesiredSize.Width/2));Canvas.SetTop(label,358);
            Wave.Children.Add(label);
        }
    }
    string MeasureSclFrequency()
    {
        if(frequencySampleCount==samples.Count&&frequencyCache!=null)return frequencyCache;
        frequencySampleCount=samples.Count;frequencyCache=MeasureSclFrequencyCore();return frequencyCache;
    }
    /// <summary>
    /// Measures the intervals between consecutive SCL rising edges. The baseline is the
    /// 25th-percentile interval, and only intervals within ±25% of it are kept, which drops the
    /// longer pauses between bytes. For example, 2.5, 2.5, 2.5, 2.6 and 1000 µs give a baseline of
    /// 2.5 and keep the first four, averaging 2.525 µs, which is shown as 396.0 kHz.
    /// </summary>
    string MeasureSclFrequencyCore()
    {
        var intervals=new List<double>();double? previous=null;
        for(int i=1;i<samples.Count;i++)
        {
            if(samples[i-1].Scl==0&&samples[i].Scl==1)
            {
                double t=samples[i].Us;
                if(previous is double p&&t-p>0)intervals.Add(t-p);
                previous=t;
            }
        }
        if(intervals.Count<3)return"insufficient SCL clocks";
        intervals.Sort();
        var baseline=intervals[intervals.Count/4];
        var clean=intervals.Where(p=>p>=baseline*.75&&p<=baseline*1.25).ToArray();
        if(clean.Length<3)return"variable SCL timing";
        var averageUs=clean.Average();
        var hertz=1_000_000/averageUs;
        var minimumUs=clean.Min();var maximumUs=clean.Max();
        var value=hertz>=1_000_000?$"{hertz/1_000_000:F3} MHz":$"{hertz/1000:F1} kHz";
        return $"{value} (clock {averageUs:F2} µs; range {minimumUs:F2}–{maximumUs:F2} µs; n={clean.Length})";
    }
    /// <summary>
    /// Advances to the level in force at t0, then draws a step trace: at each transition a
    /// horizontal line to its x at the old level, then a vertical line to the new level. High is
    /// drawn at y and low at y+38. The trace stops at the last transition within the view.
    /// </summary>
    void DrawChannel(int channel,double y,Brush brush,double scale,double t0)
    {
        int level=ChannelLevel(samples[0],channel);
        int start=1;while(start<samples.Count&&samples[start].Us<t0){level=ChannelLevel(samples[start],channel);start++;}
        var geometry=new StreamGeometry();
        using(var g=geometry.Open()){
            g.BeginFigure(new Point(WaveOriginX,y+(level==1?0:38)),false,false);
            for(int i=start;i<samples.Count&&samples[i].Us<=viewEndUs;i++){var x=XFromTime(samples[i].Us);g.LineTo(new Point(x,y+(level==1?0:38)),true,false);level=ChannelLevel(samples[i],channel);g.LineTo(new Point(x,y+(level==1?0:38)),true,false);}
        }
        // Freezing makes the finished geometry read-only before it is added to the canvas.
        geometry.Freeze();
        Wave.Children.Add(new System.Windows.Shapes.Path{Stroke=brush,StrokeThickness=2,Data=geometry,IsHitTestVisible=false});
    }
    static int ChannelLevel(Sample s,int channel)=>channel==0?s.Sda:s.Scl;
    void AddText(string value,double x,double y,Brush brush)
    {var t=new TextBlock{Text=value,Foreground=brush,FontWeight=FontWeights.Bold,FontSize=15};Canvas.SetLeft(t,x);Canvas.SetTop(t,y);Wave.Children.Add(t);}


    /// <summary>
    /// Each visible event becomes a box at y 250, at least 8 px wide, coloured by Kind, with Label
    /// written inside it.
    /// </summary>
    void DrawDecodedEvents(List<DecodedEvent> events,double scale,double t0)
    {
        foreach(var item in events)
        {
            if(item.EndUs<viewStartUs||item.StartUs>viewEndUs)continue;
            var x=XFromTime(item.StartUs);var right=XFromTime(item.EndUs);
            var width=Math.Max(8,right-x);
            string color=item.Kind switch
            {
                "START"=>"#246A54","STOP"=>"#7D4B37","ADDRESS"=>"#315C91","DATA"=>"#5A488B",
                "ACK"=>"#17834B","NACK"=>"#B93D3D",_=>"#525C6A"
            };
            var fill=(Brush)new BrushConverter().ConvertFromString(color)!;
            var rect=new Rectangle{Width=width,Height=32,Fill=fill,Stroke=Brushes.Gray,StrokeThickness=.6,RadiusX=3,RadiusY=3};
            Canvas.SetLeft(rect,x);Canvas.SetTop(rect,250);Wave.Children.Add(rect);
            var t=new TextBlock{Text=item.Label,Foreground=Brushes.White,FontFamily=new FontFamily("Consolas"),FontSize=12,FontWeight=FontWeights.SemiBold};
            Canvas.SetLeft(t,x+5);Canvas.SetTop(t,258);Wave.Children.Add(t);
        }
    }
List<DecodedEvent> GetDecodedEvents()
    {
        if(decodedSampleCount==samples.Count&&decodedCache!=null)return decodedCache;
        decodedSampleCount=samples.Count;decodedCache=Decode();return decodedCache;
    }
    /// <summary>
    /// Compares each pair of consecutive transitions. SDA falling while SCL stays high is a START,
    /// or a RESTART once started, and both have Kind START. SDA rising while SCL stays high is a
    /// STOP. When started, each SCL rising edge samples one bit. After nine bits, the first eight
    /// are read MSB first and the ninth is the ACK, where 0 means ACK. For example, bits
    /// 1,0,0,1,0,0,0,0 then 0 become "ADDR 0x48 W" followed by ACK.
    /// </summary>
    List<DecodedEvent> Decode()
    {
        var result=new List<DecodedEvent>();var bits=new List<int>();bool started=false,addressExpected=true;double dataStart=0;
        for(int i=1;i<samples.Count;i++)
        {
            var prev=samples[i-1];var current=samples[i];
            if(prev.Scl==1&&current.Scl==1&&prev.Sda==1&&current.Sda==0){result.Add(new DecodedEvent(started?"RESTART":"START",current.Us,current.Us+2,"START"));started=true;addressExpected=true;bits.Clear();}
            else if(prev.Scl==1&&current.Scl==1&&prev.Sda==0&&current.Sda==1){result.Add(new DecodedEvent("STOP",current.Us,current.Us+2,"STOP"));started=false;bits.Clear();continue;}
            else if(started&&prev.Scl==0&&current.Scl==1)
            {
                if(bits.Count==0)dataStart=current.Us;
                bits.Add(current.Sda);
                if(bits.Count==9)
                {
                    int byteValue=0;for(int b=0;b<8;b++)byteValue=(byteValue<<1)|bits[b];
                    bool ack=bits[8]==0;
                    double ackStart=current.Us;
                    // The ACK box runs from the SCL falling edge before the ninth rising edge to
                    // the falling edge after it.
                    for(int p=i-1;p>=1;p--)if(samples[p-1].Scl==1&&samples[p].Scl==0){ackStart=samples[p].Us;break;}
                    double ackEnd=current.Us;
                    for(int n=i+1;n<samples.Count;n++)if(samples[n-1].Scl==1&&samples[n].Scl==0){ackEnd=samples[n].Us;break;}
                    // When no later falling edge exists, the box extends past the rising edge by
                    // the same distance as its start, and always by more than zero.
                    if(ackEnd<=ackStart)ackEnd=current.Us+Math.Max(.001,current.Us-ackStart);
                    var label=addressExpected?$"ADDR 0x{byteValue>>1:X2} {(byteValue%2==0?"W":"R")}":$"DATA 0x{byteValue:X2}";
                    result.Add(new DecodedEvent(label,dataStart,ackStart,addressExpected?"ADDRESS":"DATA"));
                    result.Add(new DecodedEvent(ack?"ACK":"NACK",ackStart,ackEnd,ack?"ACK":"NACK"));
                    addressExpected=false;bits.Clear();
                }
            }
        }
        // Bits left over when the capture ends become an INCOMPLETE event of Kind OTHER; a START
        // or STOP clears the bits.
        if(bits.Count>0)result.Add(new DecodedEvent($"INCOMPLETE {bits.Count} bits",dataStart,samples[^1].Us,"OTHER"));
        return result;
    }
    record Sample(double Us,int Sda,int Scl);
    /// <summary>
    /// Kind drives colours, transaction pairing and NACK badges, while Label is only the displayed
    /// text.
    /// </summary>
    record DecodedEvent(string Label,double StartUs,double EndUs,string Kind);
    record PacketRegion(int Number,double StartUs,double EndUs);
    bool CursorsEnabled=>CursorsCheck?.IsChecked==true;
    void ExitClick(object s,RoutedEventArgs e)=>Close();
    void AboutClick(object s,RoutedEventArgs e){new AboutWindow{Owner=this}.ShowDialog();}
    /// <summary>
    /// The menu item and the checkbox mirror each other: the menu sets the checkbox, and
    /// CursorsChanged copies the checkbox back to the menu.
    /// </summary>
    void FitMenuClick(object s,RoutedEventArgs e) {FitCheck.IsChecked=FitMenu.IsChecked;}
    void CursorsMenuClick(object s,RoutedEventArgs e) {CursorsCheck.IsChecked=CursorsMenu.IsChecked;}
    void CursorsChanged(object s,RoutedEventArgs e)
    {
        if(CursorsMenu!=null)CursorsMenu.IsChecked=CursorsEnabled;
        if(samples.Count>1)Render();else UpdateCursorReadout();
    }
    void CenterCursor1Click(object s,RoutedEventArgs e)=>FocusCursor(1);
    void CenterCursor2Click(object s,RoutedEventArgs e)=>FocusCursor(2);
    void ShowBothCursorsClick(object s,RoutedEventArgs e)=>FocusCursor(0);
    /// <summary>
    /// Places C1 and C2 at 30% and 70% of the visible part of the scroll area, converts them
    /// through the current axis and clamps them to the capture.
    /// </summary>
    void MoveCursorsToCurrentViewClick(object s,RoutedEventArgs e)
    {
        if(samples.Count<2)return;
        if(!CursorsEnabled)CursorsCheck.IsChecked=true;
        double viewportWidth=Scroller.ViewportWidth;if(viewportWidth<=0)return;
        double left=Scroller.HorizontalOffset;
        double firstX=left+viewportWidth*.3;double secondX=left+viewportWidth*.7;
        cursor1Us=ClampTime(TimeFromX(firstX));cursor2Us=ClampTime(TimeFromX(secondX));
        Render();
    }
    /// <summary>
    /// which is 0 for both cursors, or 1 or 2 for one. The 101 px label column and the 24 px right
    /// margin are excluded from the usable width.
    /// </summary>
    void FocusCursor(int which)
    {
        if(samples.Count<2)return;
        if(!CursorsEnabled)CursorsCheck.IsChecked=true;
        if(!cursor1Us.HasValue||!cursor2Us.HasValue)return;
        double viewport=Scroller.ViewportWidth;
        if(viewport<=125)return;
        const double labelWidth=101,rightWaveMargin=24;
        double availableWaveformWidth=viewport-labelWidth-rightWaveMargin;
        if(which==0)
        {
            double separation=Math.Abs(XFromTime(cursor2Us.Value)-XFromTime(cursor1Us.Value));
            // Shrinks the zoom in proportion, for example a separation of 2000 px with 1000 px
            // available takes zoom 4 to 2, and ZoomChanged re-renders.
            if(separation>availableWaveformWidth&&ZoomSlider.Value>ZoomSlider.Minimum)
                ZoomSlider.Value=Math.Max(ZoomSlider.Minimum,ZoomSlider.Value*(availableWaveformWidth/separation));
        }
        // Scrolling is queued at Loaded priority so it reads the widths and positions from the
        // layout after that re-render.
        Dispatcher.BeginInvoke(new Action(()=>{
            if(samples.Count<2||!cursor1Us.HasValue||!cursor2Us.HasValue)return;
            double target;
            if(which==0)
            {
                double left=Math.Min(XFromTime(cursor1Us.Value),XFromTime(cursor2Us.Value));
                double right=Math.Max(XFromTime(cursor1Us.Value),XFromTime(cursor2Us.Value));
                double available=Math.Max(1,Scroller.ViewportWidth-labelWidth-rightWaveMargin);
                // Places the left cursor after the label column, offset by half the unused space
                // so the pair is centred.
                target=left-labelWidth-Math.Max(0,(available-(right-left))/2);
            }
            else
            {
                double us=which==1?cursor1Us.Value:cursor2Us.Value;
                // Puts the cursor at the midpoint between the label column and the right margin.
                target=XFromTime(us)-(labelWidth+Scroller.ViewportWidth-rightWaveMargin)/2;
            }
            target=Math.Clamp(target,0,Math.Max(0,Scroller.ExtentWidth-Scroller.ViewportWidth));
            Scroller.ScrollToHorizontalOffset(target);
        }),DispatcherPriority.Loaded);
    }
    /// <summary>
    /// Inverse of XFromTime. The Max keeps a zero scale from causing a division by zero.
    /// </summary>
    double TimeFromX(double x) => ActualTime(displayStart+(x-WaveOriginX)/Math.Max(cursorScale,1e-6));
    double XFromTime(double us) => WaveOriginX+(DisplayTime(us)-displayStart)*cursorScale;
    double ClampTime(double us) => Math.Clamp(us,samples[0].Us,samples[^1].Us);
    void DrawCursors(double scale)
    {
        cursorScale=scale;
        if(!CursorsEnabled||samples.Count<2){UpdateCursorReadout();return;}
        // Cursors without a position get 30% and 70% of the displayed span, and keep those times
        // across renders until they are cleared.
        if(cursor1Us==null)cursor1Us=ActualTime(displayStart+(displayEnd-displayStart)*.30);
        if(cursor2Us==null)cursor2Us=ActualTime(displayStart+(displayEnd-displayStart)*.70);
        DrawCursor(cursor1Us.Value,"C1",Brushes.Gold);
        DrawCursor(cursor2Us.Value,"C2",Brushes.HotPink);
        UpdateCursorReadout();
    }
    void DrawCursor(double us,string name,Brush brush)
    {
        double x=XFromTime(us);
        Wave.Children.Add(new Line{X1=x,X2=x,Y1=0,Y2=Wave.Height,Stroke=brush,StrokeThickness=1.5,StrokeDashArray=new DoubleCollection{4,3},IsHitTestVisible=false});
        var label=new TextBlock{Text=name,Foreground=Brushes.Black,Background=brush,FontWeight=FontWeights.Bold,Padding=new Thickness(4,2,4,2),IsHitTestVisible=false};
        Canvas.SetLeft(label,Math.Max(0,x-13));Canvas.SetTop(label,2);Wave.Children.Add(label);
    }
    void UpdateCursorReadout()
    {
        if(CursorReadout==null)return;
        if(!CursorsEnabled||cursor1Us==null||cursor2Us==null||samples.Count<2){CursorReadout.Text=CursorsEnabled?"Click the waveform to position C1 and C2; drag either cursor to measure.":"";return;}
        double deltaUs=Math.Abs(cursor2Us.Value-cursor1Us.Value);
        // deltaUs is in µs, so 1/deltaUs is MHz and 1000/deltaUs is kHz. For example, Δt 2.5 gives
        // 400.000 kHz and Δt 0.5 gives 2.000 MHz.
        string equivalent=deltaUs>0?1_000_000/deltaUs>=1_000_000?$"{(1/deltaUs):F3} MHz":$"{(1000/deltaUs):F3} kHz":"—";
        CursorReadout.Text=$"C1: {cursor1Us.Value:F2} µs     C2: {cursor2Us.Value:F2} µs     Δt: {deltaUs:F2} µs     1/Δt: {equivalent}";
    }
    /// <summary>
    /// Moves the nearer cursor to the click; ties go to C1 and a cursor with no position counts as
    /// infinitely far. Capturing the mouse keeps drag events coming when the pointer leaves the
    /// canvas.
    /// </summary>
    void WaveMouseDown(object s,MouseButtonEventArgs e)
    {
        if(!CursorsEnabled||samples.Count<2)return;
        double x=e.GetPosition(Wave).X;
        double d1=cursor1Us is double c1?Math.Abs(x-XFromTime(c1)):double.PositiveInfinity;
        double d2=cursor2Us is double c2?Math.Abs(x-XFromTime(c2)):double.PositiveInfinity;
        draggingCursor=d1<=d2?1:2;SetDraggedCursor(x);Wave.CaptureMouse();e.Handled=true;
    }
    void WaveMouseMove(object s,MouseEventArgs e){if(draggingCursor!=0&&e.LeftButton==MouseButtonState.Pressed)SetDraggedCursor(e.GetPosition(Wave).X);}
    void WaveMouseUp(object s,MouseButtonEventArgs e){if(draggingCursor==0)return;SetDraggedCursor(e.GetPosition(Wave).X);draggingCursor=0;Wave.ReleaseMouseCapture();e.Handled=true;}
    /// <summary>
    /// Losing mouse capture, for example to another window, ends the drag.
    /// </summary>
    void WaveLostMouseCapture(object s,MouseEventArgs e){draggingCursor=0;}
    /// <summary>
    /// Converts the pointer x through the display axis and clamps it to the capture. Holding Shift
    /// snaps to the nearest transition by a linear scan, which keeps the first of equally near
    /// ones. Every move triggers a full Render.
    /// </summary>
    void SetDraggedCursor(double x)
    {
        double us=ClampTime(TimeFromX(x));
        if((Keyboard.Modifiers&ModifierKeys.Shift)!=0)
        {
            double nearest=double.PositiveInfinity;
            foreach(var sample in samples){double d=Math.Abs(sample.Us-us);if(d<nearest){nearest=d;us=sample.Us;}}
        }
        if(draggingCursor==1)cursor1Us=us; else if(draggingCursor==2)cursor2Us=us;
        Render();
    }
}
