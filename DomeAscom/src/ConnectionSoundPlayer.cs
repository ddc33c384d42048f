/*
 * Plays short notification sounds without blocking the caller: each public Play method starts a
 * background thread that finds the sound file and then tries a chain of playback methods in turn,
 * stopping at the first that reports success. The file is looked for next to the assembly, then
 * under the application base directory, and finally extracted from an embedded resource into a
 * per-user folder. Playback is tried through a helper executable, then a hidden PowerShell script
 * driving the Windows Media Player COM object, then that COM object in-process, then WPF
 * MediaPlayer, and last the winmm MCI API. Every failure is logged and swallowed, so no caller
 * ever sees an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;

namespace DomeAscom
{
  internal static class ConnectionSoundPlayer
  {
    private const string SoundDirectoryName = "Sounds";
    private const string ConnectSoundFileName = "connect.mp3";
    private const string DisconnectSoundFileName = "deconnect.mp3";
    private const string RainSoundFileName = "RAIN.mp3";
    private const string OpenSoundFileName = "OPEN.mp3";
    private const string CloseSoundFileName = "Close.mp3";
    private const string PlaybackHelperFileName = "DaldaZa.SoundPlayer.exe";
    /// <summary>
    /// Upper bound for one playback attempt. The process-based methods wait this plus 3000 ms, so
    /// 8000 gives an 11000 ms limit before the child process is killed.
    /// </summary>
    private const int PlaybackTimeoutMilliseconds = 8000;

    /// <summary>
    /// Sends a textual MCI command. A return of zero means success, and any other value is an error
    /// code that GetMciError can turn into text.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "mciSendString", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, IntPtr returnValue, int returnLength, IntPtr hwndCallback);

    [DllImport("winmm.dll", EntryPoint = "mciGetErrorString", CharSet = CharSet.Unicode)]
    private static extern bool mciGetErrorString(int errorCode, StringBuilder errorText, int errorTextSize);

    public static void PlayConnect()
    {
      Play(ConnectSoundFileName);
    }

    public static void PlayDisconnect()
    {
      Play(DisconnectSoundFileName);
    }

    public static void PlayRain()
    {
      Play(RainSoundFileName);
    }

    public static void PlayOpen()
    {
      Play(OpenSoundFileName);
    }

    public static void PlayClose()
    {
      Play(CloseSoundFileName);
    }

    /// <summary>
    /// Returns at once, because playback runs on a new background thread that does not keep the
    /// process alive at exit. A slow or hanging playback method therefore cannot stall the driver
    /// call. The thread uses a single-threaded apartment for the COM and WPF players that run on
    /// it.
    /// </summary>
    private static void Play(string soundFileName)
    {
      try
      {
        Log("Queue sound: " + soundFileName);
        Thread thread = new Thread(delegate()
        {
          PlayCore(soundFileName);
        });
        thread.IsBackground = true;
        thread.Name = "DaldaZa Sound Player";
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
      }
      catch (Exception ex)
      {
        Log("Failed to start sound thread for " + soundFileName + ": " + ex.Message);
      }
    }

    /// <summary>
    /// Tries each playback method in order. Each Try method returns true only on success, so a
    /// later method runs only after every earlier one has failed. A missing file ends the attempt
    /// with a log line and no sound.
    /// </summary>
    private static void PlayCore(string soundFileName)
    {
      try
      {
        string soundPath = GetSoundPath(soundFileName);
        if (!File.Exists(soundPath))
        {
          Log("Sound file was not found: " + soundFileName);
          return;
        }

        if (TryPlayWithPlaybackHelper(soundPath, soundFileName))
        {
          return;
        }

        if (TryPlayWithExternalWindowsMediaPlayer(soundPath, soundFileName))
        {
          return;
        }

        if (TryPlayWithWindowsMediaPlayer(soundPath, soundFileName))
        {
          return;
        }

        if (TryPlayWithMediaPlayer(soundPath, soundFileName))
        {
          return;
        }

        TryPlayWithMci(soundPath, soundFileName);
      }
      catch (Exception ex)
      {
        Log("Failed to play " + soundFileName + ": " + ex);
      }
    }

    /// <summary>
    /// Returns the first path that exists from three sources in priority order. When none exists,
    /// the base-directory path is still returned, so the File.Exists check in PlayCore fails and
    /// logs the missing sound instead of this method throwing.
    /// </summary>
    private static string GetSoundPath(string soundFileName)
    {
      string assemblyLocation = Assembly.GetExecutingAssembly().Location;
      if (!string.IsNullOrEmpty(assemblyLocation))
      {
        string assemblyDirectory = Path.GetDirectoryName(assemblyLocation);
        if (!string.IsNullOrEmpty(assemblyDirectory))
        {
          string assemblyPath = Path.Combine(assemblyDirectory, SoundDirectoryName, soundFileName);
          if (File.Exists(assemblyPath))
          {
            return assemblyPath;
          }
        }
      }

      string baseDirectoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SoundDirectoryName, soundFileName);
      if (File.Exists(baseDirectoryPath))
      {
        return baseDirectoryPath;
      }

      // The embedded resource is the last source. Extraction writes to the per-user folder, so a
      // copy left on disk from an earlier run is reused.
      string extractedPath = ExtractEmbeddedSound(soundFileName);
      if (!string.IsNullOrEmpty(extractedPath))
      {
        return extractedPath;
      }

      return baseDirectoryPath;
    }

    /// <summary>
    /// Runs the helper executable with the quoted path and the timeout in milliseconds as its
    /// arguments, for example "C:\App\Sounds\connect.mp3" 8000. Success requires the helper to exit
    /// with code 0 within 11000 ms. On a timeout the helper is killed and the method returns false,
    /// which passes control to the next method.
    /// </summary>
    private static bool TryPlayWithPlaybackHelper(string soundPath, string soundFileName)
    {
      try
      {
        string helperPath = GetPlaybackHelperPath();
        if (string.IsNullOrEmpty(helperPath))
        {
          Log("Playback helper was not found.");
          return false;
        }

        using (Process process = Process.Start(new ProcessStartInfo
        {
          FileName = helperPath,
          Arguments = Quote(soundPath) + " " + PlaybackTimeoutMilliseconds.ToString(),
          CreateNoWindow = true,
          UseShellExecute = false,
          WindowStyle = ProcessWindowStyle.Hidden
        }))
        {
          if (process == null)
          {
            Log("Failed to start playback helper for " + soundFileName + ".");
            return false;
          }

          if (!process.WaitForExit(PlaybackTimeoutMilliseconds + 3000))
          {
            try { process.Kill(); } catch { }
            Log("Playback helper timed out for " + soundFileName + ".");
            return false;
          }

          if (process.ExitCode != 0)
          {
            Log("Playback helper exited with code " + process.ExitCode + " for " + soundFileName + ".");
            return false;
          }
        }

        return true;
      }
      catch (Exception ex)
      {
        Log("Playback helper exception for " + soundFileName + ": " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Uses the same lookup order as GetSoundPath but has no embedded fallback. A null result means
    /// there is no helper, and TryPlayWithPlaybackHelper then moves on to the next method.
    /// </summary>
    private static string GetPlaybackHelperPath()
    {
      string assemblyLocation = Assembly.GetExecutingAssembly().Location;
      if (!string.IsNullOrEmpty(assemblyLocation))
      {
        string assemblyDirectory = Path.GetDirectoryName(assemblyLocation);
        if (!string.IsNullOrEmpty(assemblyDirectory))
        {
          string helperPath = Path.Combine(assemblyDirectory, PlaybackHelperFileName);
          if (File.Exists(helperPath))
          {
            return helperPath;
          }
        }
      }

      string baseDirectoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PlaybackHelperFileName);
      return File.Exists(baseDirectoryPath) ? baseDirectoryPath : null;
    }

    /// <summary>
    /// Hosts the Windows Media Player COM object in a separate PowerShell process, so a hang or
    /// crash there cannot affect this process. The script is passed as Base64 of UTF-16LE text, the
    /// form that -EncodedCommand expects, so the script needs no quoting on the command line.
    /// </summary>
    private static bool TryPlayWithExternalWindowsMediaPlayer(string soundPath, string soundFileName)
    {
      try
      {
        string script = BuildExternalPlaybackScript(soundPath);
        string encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = "powershell.exe";
        startInfo.Arguments = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + encodedCommand;
        startInfo.CreateNoWindow = true;
        startInfo.UseShellExecute = false;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;

        using (Process process = Process.Start(startInfo))
        {
          if (process == null)
          {
            Log("Failed to start external playback process for " + soundFileName + ".");
            return false;
          }

          if (!process.WaitForExit(PlaybackTimeoutMilliseconds + 3000))
          {
            try { process.Kill(); } catch { }
            Log("External playback timed out for " + soundFileName + ".");
            return false;
          }

          if (process.ExitCode != 0)
          {
            Log("External playback exited with code " + process.ExitCode + " for " + soundFileName + ".");
            return false;
          }
        }

        return true;
      }
      catch (Exception ex)
      {
        Log("External playback exception for " + soundFileName + ": " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// The path is embedded as Base64 of its UTF-8 bytes and decoded inside the script, so quotes
    /// in the path cannot break the PowerShell string literal. The script polls every 100 ms. Any
    /// player error exits with code 2, which the caller treats as failure. Play states 1 or 8 exit
    /// with 0, and reaching the deadline also exits with 0. The finally block stops and releases
    /// the COM object on every exit path.
    /// </summary>
    private static string BuildExternalPlaybackScript(string soundPath)
    {
      string encodedPath = Convert.ToBase64String(Encoding.UTF8.GetBytes(soundPath));
      return "\n" +
        "$ErrorActionPreference = 'Stop'\n" +
        "$path = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + encodedPath + "'))\n" +
        "$player = $null\n" +
        "try {\n" +
        "    $player = New-Object -ComObject WMPlayer.OCX\n" +
        "    $player.settings.volume = 100\n" +
        "    $player.URL = $path\n" +
        "    $player.controls.play()\n" +
        "    $deadline = [DateTime]::UtcNow.AddMilliseconds(" + PlaybackTimeoutMilliseconds + ")\n" +
        "    while ([DateTime]::UtcNow -lt $deadline) {\n" +
        "        Start-Sleep -Milliseconds 100\n" +
        "        if ($player.Error.errorCount -gt 0) { exit 2 }\n" +
        "        if ($player.playState -eq 1 -or $player.playState -eq 8) { exit 0 }\n" +
        "    }\n" +
        "    exit 0\n" +
        "}\n" +
        "finally {\n" +
        "    if ($player -ne $null) {\n" +
        "        try { $player.controls.stop() } catch {}\n" +
        "        [Runtime.InteropServices.Marshal]::ReleaseComObject($player) | Out-Null\n" +
        "    }\n" +
        "}\n";
    }

    /// <summary>
    /// In-process version of the same polling, using late binding through InvokeMember so no
    /// interop assembly is needed. An error count above zero returns false. Play states 1 or 8
    /// return true, and so does reaching the 8000 ms deadline.
    /// </summary>
    private static bool TryPlayWithWindowsMediaPlayer(string soundPath, string soundFileName)
    {
      object player = null;
      object controls = null;
      object settings = null;
      try
      {
        Type playerType = Type.GetTypeFromProgID("WMPlayer.OCX");
        if (playerType == null)
        {
          Log("WMPlayer.OCX was not found.");
          return false;
        }

        player = Activator.CreateInstance(playerType);
        settings = GetComProperty(player, "settings");
        controls = GetComProperty(player, "controls");
        SetComProperty(settings, "volume", 100);
        SetComProperty(player, "URL", soundPath);
        InvokeComMethod(controls, "play");

        DateTime deadline = DateTime.UtcNow.AddMilliseconds(PlaybackTimeoutMilliseconds);
        while (DateTime.UtcNow < deadline)
        {
          object errorObject = GetComProperty(player, "Error");
          int errorCount = Convert.ToInt32(GetComProperty(errorObject, "errorCount"));
          // The Error object is fetched on each pass and released immediately, so references do
          // not accumulate across iterations.
          ReleaseComObject(errorObject);
          if (errorCount > 0)
          {
            Log("Windows Media Player failed for " + soundFileName + " with " + errorCount + " error(s).");
            return false;
          }

          int playState = Convert.ToInt32(GetComProperty(player, "playState"));
          if (playState == 1 || playState == 8)
          {
            return true;
          }

          Thread.Sleep(100);
        }

        return true;
      }
      catch (Exception ex)
      {
        Log("Windows Media Player exception for " + soundFileName + ": " + ex.Message);
        return false;
      }
      finally
      {
        // Stop is attempted after success and after an exception alike. Any failure here is
        // ignored, so the releases below still run.
        try
        {
          if (controls != null)
          {
            InvokeComMethod(controls, "stop");
          }
        }
        catch
        {
        }

        ReleaseComObject(controls);
        ReleaseComObject(settings);
        ReleaseComObject(player);
      }
    }

    /// <summary>
    /// Dispatcher.Run pumps messages on this thread, which lets MediaEnded, MediaFailed and the
    /// timer's Tick be raised here. Each of the three handlers calls ShutdownPlayback, and its
    /// BeginInvokeShutdown makes Dispatcher.Run return. At that point failed is true unless the
    /// sound ended normally.
    /// </summary>
    private static bool TryPlayWithMediaPlayer(string soundPath, string soundFileName)
    {
      MediaPlayer player = null;
      DispatcherTimer timeoutTimer = null;
      Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
      bool failed = false;

      try
      {
        player = new MediaPlayer();
        player.Volume = 1.0;
        // The handlers capture the timeoutTimer variable rather than its current value, so they
        // see the timer assigned below even though the variable is still null here.
        player.MediaFailed += delegate(object sender, ExceptionEventArgs args)
        {
          failed = true;
          Log("MediaPlayer failed for " + soundFileName + ": " + args.ErrorException.Message);
          ShutdownPlayback(dispatcher, player, timeoutTimer);
        };
        player.MediaEnded += delegate(object sender, EventArgs args)
        {
          ShutdownPlayback(dispatcher, player, timeoutTimer);
        };

        timeoutTimer = new DispatcherTimer();
        timeoutTimer.Interval = TimeSpan.FromMilliseconds(PlaybackTimeoutMilliseconds);
        timeoutTimer.Tick += delegate(object sender, EventArgs args)
        {
          failed = true;
          Log("MediaPlayer timed out for " + soundFileName + ".");
          ShutdownPlayback(dispatcher, player, timeoutTimer);
        };

        player.Open(new Uri(soundPath, UriKind.Absolute));
        player.Play();
        timeoutTimer.Start();
        Dispatcher.Run();

        return !failed;
      }
      catch (Exception ex)
      {
        Log("MediaPlayer exception for " + soundFileName + ": " + ex.Message);
        ShutdownPlayback(dispatcher, player, timeoutTimer);
        return false;
      }
    }

    /// <summary>
    /// Shared by every exit path. The null checks let it run from the catch block even before the
    /// player or timer exists.
    /// </summary>
    private static void ShutdownPlayback(Dispatcher dispatcher, MediaPlayer player, DispatcherTimer timeoutTimer)
    {
      if (timeoutTimer != null)
      {
        timeoutTimer.Stop();
      }

      if (player != null)
      {
        player.Stop();
        player.Close();
      }

      dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
    }

    /// <summary>
    /// Opens the file under an alias made unique with a GUID, so sounds playing on parallel threads
    /// never share an MCI device. If the plain open fails, it retries with the mpegvideo device
    /// type. The play command with wait blocks until playback ends. The finally block closes the
    /// alias only when the open succeeded.
    /// </summary>
    private static bool TryPlayWithMci(string soundPath, string soundFileName)
    {
      string alias = "DomeAscomSound" + Guid.NewGuid().ToString("N");
      bool opened = false;
      try
      {
        int result = SendCommand("open " + Quote(soundPath) + " alias " + alias);
        if (result != 0)
        {
          result = SendCommand("open " + Quote(soundPath) + " type mpegvideo alias " + alias);
        }

        opened = result == 0;
        if (!opened)
        {
          Log("MCI open failed for " + soundFileName + ": " + GetMciError(result));
          return false;
        }

        int playResult = SendCommand("play " + alias + " wait");
        if (playResult != 0)
        {
          Log("MCI play failed for " + soundFileName + ": " + GetMciError(playResult));
          return false;
        }

        return true;
      }
      catch (Exception ex)
      {
        Log("MCI exception for " + soundFileName + ": " + ex.Message);
        return false;
      }
      finally
      {
        if (opened)
        {
          SendCommand("close " + alias);
        }
      }
    }

    /// <summary>
    /// Copies the resource named DomeAscom.Sounds. plus the file name into the Sounds folder under
    /// the per-user directory and returns that path. It returns null when the resource is missing
    /// or any step throws. A file already there with the same byte length as the resource is reused
    /// without being rewritten.
    /// </summary>
    private static string ExtractEmbeddedSound(string soundFileName)
    {
      try
      {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string resourceName = "DomeAscom.Sounds." + soundFileName;
        using (Stream resourceStream = assembly.GetManifestResourceStream(resourceName))
        {
          if (resourceStream == null)
          {
            Log("Embedded sound resource was not found: " + resourceName);
            return null;
          }

          string extractedDirectory = Path.Combine(GetLocalAppDataDirectory(), SoundDirectoryName);
          Directory.CreateDirectory(extractedDirectory);
          string extractedPath = Path.Combine(extractedDirectory, soundFileName);

          FileInfo extractedFile = new FileInfo(extractedPath);
          if (extractedFile.Exists && extractedFile.Length == resourceStream.Length)
          {
            return extractedPath;
          }

          using (FileStream output = File.Create(extractedPath))
          {
            resourceStream.CopyTo(output);
          }

          return extractedPath;
        }
      }
      catch (Exception ex)
      {
        Log("Failed to extract embedded sound " + soundFileName + ": " + ex.Message);
        return null;
      }
    }

    private static int SendCommand(string command)
    {
      return mciSendString(command, IntPtr.Zero, 0, IntPtr.Zero);
    }

    /// <summary>
    /// Fills a 256-character buffer with the MCI message text. If the lookup fails, it returns the
    /// text "MCI error" followed by the code.
    /// </summary>
    private static string GetMciError(int errorCode)
    {
      StringBuilder text = new StringBuilder(256);
      if (mciGetErrorString(errorCode, text, text.Capacity))
      {
        return text.ToString();
      }

      return "MCI error " + errorCode;
    }

    /// <summary>
    /// Wraps the value in double quotes so a path containing spaces stays one process argument or
    /// one MCI operand.
    /// </summary>
    private static string Quote(string value)
    {
      return "\"" + value + "\"";
    }

    /// <summary>
    /// Reads a property by name through InvokeMember, which on a COM object dispatches at run time.
    /// Callers convert or release the raw value it returns.
    /// </summary>
    private static object GetComProperty(object target, string propertyName)
    {
      return target.GetType().InvokeMember(
        propertyName,
        BindingFlags.GetProperty,
        null,
        target,
        null);
    }

    private static void SetComProperty(object target, string propertyName, object value)
    {
      target.GetType().InvokeMember(
        propertyName,
        BindingFlags.SetProperty,
        null,
        target,
        new object[] { value });
    }

    private static object InvokeComMethod(object target, string methodName)
    {
      return target.GetType().InvokeMember(
        methodName,
        BindingFlags.InvokeMethod,
        null,
        target,
        null);
    }

    /// <summary>
    /// Releases only real COM objects and ignores null and any failure, so the finally blocks can
    /// pass objects that were never created.
    /// </summary>
    private static void ReleaseComObject(object target)
    {
      try
      {
        if (target != null && Marshal.IsComObject(target))
        {
          Marshal.ReleaseComObject(target);
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Folder for logs and extracted sounds, normally a subfolder of local application data. It
    /// falls back to the application base directory when that path is empty.
    /// </summary>
    private static string GetLocalAppDataDirectory()
    {
      string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      if (string.IsNullOrEmpty(localAppData))
      {
        return AppDomain.CurrentDomain.BaseDirectory;
      }

      return Path.Combine(localAppData, "DaldaZa");
    }

    /// <summary>
    /// Appends a timestamped line to sound.log, creating the folder first. Any I/O failure is
    /// swallowed, so logging never throws out of the catch blocks that call it.
    /// </summary>
    private static void Log(string message)
    {
      try
      {
        string logDirectory = GetLocalAppDataDirectory();
        Directory.CreateDirectory(logDirectory);
        File.AppendAllText(
          Path.Combine(logDirectory, "sound.log"),
          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
      }
      catch
      {
      }
    }
  }
}
