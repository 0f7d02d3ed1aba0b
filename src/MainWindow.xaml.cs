/*
 * Hosts a chat window that drives a native agent library through P/Invoke. On load it points the
 * DLL search path at the install folder, downloads a missing dependency, runs sx_init on a worker
 * thread and then sets up event delivery. Events arrive either through a native callback that is
 * marshalled onto the UI dispatcher or through a 50 ms poll of Recv, and both paths end in
 * HandleAgentEvent, which filters event types and appends ChatMessage items to the bound
 * collection. A 300 ms busy timer and the event stream share _wasBusy to toggle the thinking
 * indicator, spinner and elapsed-seconds text. Typed input is routed by its prefix to slash
 * commands, enqueueing, an interrupt message or a normal send. Closing detaches the callback,
 * stops the timers and shuts the library down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace galrador
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sets the Win32 DLL search directory so that the native library and its dependencies load
        /// from the install folder on the first P/Invoke call; the boolean result is not checked.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Used only by ParseSlashSuggestions; deserializing to object[] gives
        /// Dictionary&lt;string, object&gt; for JSON objects and string for JSON strings.
        /// </summary>
        private static readonly JavaScriptSerializer _jsonSerializer = new JavaScriptSerializer();

        /// <summary>
        /// Becomes the ItemsSource of MessagesPanel in the constructor, so every Add appears in the
        /// view; it is only changed on the UI thread, which is why native callbacks go through the
        /// Dispatcher first.
        /// </summary>
        private readonly ObservableCollection<ChatMessage> _messages = new ObservableCollection<ChatMessage>();
        /// <summary>
        /// Starts as the user profile folder, is replaced by the library's reported cwd after init,
        /// and by the picker result after a successful sx_chdir.
        /// </summary>
        private string _currentWorkingDirectory;
        private DispatcherTimer _pollTimer;
        private DispatcherTimer _busyTimer;
        /// <summary>
        /// Set only after sx_init returns 0; it gates sending, polling, busy checks, interrupts,
        /// slash suggestions, sx_chdir and sx_shutdown.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Set first in Window_Closing so that dispatcher actions and timer ticks still queued stop
        /// touching the UI or the library.
        /// </summary>
        private bool _shuttingDown;
        private DateTime _sessionStartTime = DateTime.UtcNow;
        /// <summary>
        /// Numbering for agent and user messages; system messages from AddSystemMessage always
        /// carry 0 instead.
        /// </summary>
        private int _messageSequence;
        /// <summary>
        /// Set on every send and cleared by the next event of any type, so first-response latency
        /// is logged once per send.
        /// </summary>
        private bool _awaitingFirstResponse;
        private DateTime _lastSendTime;
        private int _eventCount;
        private int _sendCount;
        /// <summary>
        /// True while the thinking indicator is shown; set by ShowThinking and by HandleAgentEvent,
        /// cleared only by HideThinking. It also decides whether plain input becomes a new turn or
        /// an interrupt message, and whether Escape interrupts.
        /// </summary>
        private bool _wasBusy;
        /// <summary>
        /// MinValue guarantees the first Escape passes the 500 ms debounce in InterruptAgent.
        /// </summary>
        private DateTime _lastInterruptTime = DateTime.MinValue;
        private DispatcherTimer _spinnerTimer;
        private DispatcherTimer _elapsedTimer;
        /// <summary>
        /// Set after a successful sx_interrupt so the error event that follows is dropped; cleared
        /// when a done event arrives.
        /// </summary>
        private bool _wasInterrupted;

        public MainWindow()
        {
            InitializeComponent();
            // The collection is bound before any message is added, so the init messages written
            // during loading are shown.
            MessagesPanel.ItemsSource = _messages;

            _currentWorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            UpdateCwdDisplay();

            // Placeholder text and visibility are refreshed on every edit and on focus changes.
            InputBox.TextChanged += (s, _) => UpdatePlaceholder();
            InputBox.GotFocus += (s, _) => UpdatePlaceholder();
            InputBox.LostFocus += (s, _) => UpdatePlaceholder();
            // Input stays disabled until InitializeAgentAsync reaches its success path; every
            // failure path returns before re-enabling it.
            InputBox.IsEnabled = false;
            SendButton.IsEnabled = false;

            // Gives the static OnNativeEvent callback a window to dispatch to; cleared again in
            // Window_Closing.
            _instance = this;
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// An async void handler, so exceptions that escape InitializeAgentAsync are caught here
        /// and shown in the status text, the chat and the status bar rather than left unhandled on
        /// the dispatcher.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            IxrevikLogger.Info("Main window loaded");
            try
            {
                await InitializeAgentAsync();
            }
            catch (Exception ex)
            {
                IxrevikLogger.Error("InitializeAgentAsync failed", new { ex.GetType().Name, ex.Message, ex.StackTrace });
                StatusText.Text = "Error: " + ex.Message;
                AddSystemMessage("Failed to initialize agent: " + ex.Message);
                SetStatusBar("Error", false);
            }
        }

        private async Task InitializeAgentAsync()
        {
            // The install folder comes from IxrevikDownloader; SetDllDirectory runs before any
            // IxrevikInterop call so that call loads libsx.dll from this folder.
            string ixrevikDir = IxrevikDownloader.GetInstallDir();

            SetDllDirectory(ixrevikDir);

            // Check if libsx.dll exists
            string dllPath = Path.Combine(ixrevikDir, "libsx.dll");
            // Without the library, _initialized stays false and input stays disabled, so the
            // window only shows the install hint.
            if (!File.Exists(dllPath))
            {
                IxrevikLogger.Warn("libsx.dll not found", new { path = ixrevikDir });
                AddSystemMessage("libsx.dll not found.");
                AddSystemMessage("Expected at: " + ixrevikDir);
                AddSystemMessage("Run installer: iwr -useb get.ixrevik.example | iex");
                StatusText.Text = "Not installed";
                SetStatusBar("Not installed", false);
                return;
            }

            // Ensure dependencies are present
            string[] deps = { "libwinpthread-1.dll" };
            // Each missing dependency is fetched into the install folder; a single failed download
            // aborts init with the status dot in its disconnected color.
            foreach (string dep in deps)
            {
                string depPath = Path.Combine(ixrevikDir, dep);
                if (!File.Exists(depPath))
                {
                    IxrevikLogger.Info("Downloading missing dependency", new { dep });
                    AddSystemMessage("Downloading " + dep + "...");
                    try
                    {
                        // The WebClient is disposed after each file; awaiting from the UI thread
                        // resumes on it, so the UI calls that follow run on the dispatcher.
                        using (var wc = new System.Net.WebClient())
                        {
                            await wc.DownloadFileTaskAsync("https://dist.ixrevik.example/dependencies/" + dep, depPath);
                        }
                        IxrevikLogger.Info("Dependency downloaded", new { dep });
                    }
                    catch (Exception ex)
                    {
                        IxrevikLogger.Error("Failed to download dependency", new { dep, ex.Message });
                        AddSystemMessage("Failed to download " + dep + ": " + ex.Message);
                        SetStatusBar("Error", false);
                        return;
                    }
                }
            }

            IxrevikLogger.Info("Initializing agent", new { repo = _currentWorkingDirectory, model = "opus", provider = "claude_code" });
            AddSystemMessage("Initializing ixrevik agent...");
            StatusText.Text = "Starting...";
            SetStatusBar("Starting...", false);

            // Copied to a local so the worker lambda uses the value taken now, not the field that
            // the getcwd step below may overwrite.
            string repoPath = _currentWorkingDirectory;

            // sx_init runs on a thread-pool thread so the window keeps responding; an exception
            // thrown there is logged and turned into -1, which the check below handles like any
            // other non-zero code.
            int rc = await Task.Run(() =>
            {
                try
                {
                    return IxrevikInterop.sx_init(repoPath, "opus", "claude_code");
                }
                catch (Exception ex)
                {
                    IxrevikLogger.Error("sx_init exception", new { ex.GetType().Name, ex.Message, ex.StackTrace });
                    return -1;
                }
            });

            if (rc != 0)
            {
                IxrevikLogger.Error("sx_init failed", new { code = rc });
                AddSystemMessage("sx_init failed with code " + rc);
                StatusText.Text = "Init failed";
                SetStatusBar("Error", false);
                return;
            }

            _initialized = true;
            IxrevikLogger.Info("Agent initialized — P/Invoke mode");
            AddSystemMessage("Agent initialized — single-process P/Invoke mode");
            StatusText.Text = "Ready";
            SessionLabel.Text = "P/Invoke";
            SetStatusBar("Connected", true);

            // Log session-specific info
            LogSessionDetails(repoPath);

            // Get actual CWD
            try
            {
                // Adopts the directory the library reports; null keeps the current value, and a
                // failure is only logged at debug level.
                string cwd = IxrevikInterop.GetCwd();
                if (cwd != null)
                {
                    _currentWorkingDirectory = cwd;
                    UpdateCwdDisplay();
                }
            }
            catch (Exception ex)
            {
                IxrevikLogger.Debug("sx_getcwd failed", new { ex.Message });
            }

            // The only place input is enabled, reached only after sx_init succeeded.
            InputBox.IsEnabled = true;
            SendButton.IsEnabled = true;
            InputBox.Focus();

            // Try callback mode first
            try
            {
                // The delegate is held in a static field so it is not garbage-collected while
                // native code holds its function pointer; EntryPointNotFoundException from
                // sx_set_callback means the library has no callback export, and poll mode is used
                // instead.
                _nativeCallback = OnNativeEvent;
                IxrevikInterop.sx_set_callback(_nativeCallback);
                _useCallbackMode = true;
                IxrevikLogger.Info("Using callback event model");

                // Callback mode still starts the 300 ms busy timer, then returns so no poll timer
                // is created.
                _busyTimer = new DispatcherTimer();
                _busyTimer.Interval = TimeSpan.FromMilliseconds(300);
                _busyTimer.Tick += BusyTimer_Tick;
                _busyTimer.Start();
                return;
            }
            catch (EntryPointNotFoundException)
            {
                _useCallbackMode = false;
                IxrevikLogger.Info("Callback not available, using poll mode");
            }

            // Fallback: poll mode
            if (!_useCallbackMode)
            {
                // Polls every 50 ms; the busy timer below is the same one callback mode uses.
                _pollTimer = new DispatcherTimer();
                _pollTimer.Interval = TimeSpan.FromMilliseconds(50);
                _pollTimer.Tick += PollTimer_Tick;
                _pollTimer.Start();

                _busyTimer = new DispatcherTimer();
                _busyTimer.Interval = TimeSpan.FromMilliseconds(300);
                _busyTimer.Tick += BusyTimer_Tick;
                _busyTimer.Start();
            }
        }

        private static MainWindow _instance;
        private static IxrevikInterop.SxEventCallback _nativeCallback;
        private bool _useCallbackMode;

        /// <summary>
        /// Runs on whatever thread the native library calls from; the pointer is turned into a
        /// string here, and only that string reaches the dispatcher, where parsing and handling
        /// happen.
        /// </summary>
        private static void OnNativeEvent(IntPtr ptr)
        {
            string json = IxrevikInterop.PtrToStringUtf8(ptr);
            if (json == null) return;

            _instance?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again on the UI thread because closing may have started between the
                // native call and the moment the dispatcher runs this action.
                if (_instance == null || _instance._shuttingDown) return;
                AgentEvent evt = AgentEvent.FromJson(json);
                if (evt != null)
                    _instance.HandleAgentEvent(evt);
            }));
        }

        private void PollTimer_Tick(object sender, EventArgs e)
        {
            if (!_initialized || _shuttingDown) return;

            // At most 100 events are drained per tick, which bounds the time spent on the UI
            // thread; the rest wait for the next tick. A Recv exception ends only this tick's
            // loop, and the timer keeps running.
            for (int i = 0; i < 100; i++)
            {
                string json;
                try
                {
                    json = IxrevikInterop.Recv();
                }
                catch (Exception ex)
                {
                    AddSystemMessage("sx_recv error: " + ex.Message);
                    IxrevikLogger.Error("sx_recv error", new { ex.Message });
                    break;
                }

                // null means the queue is empty for now.
                if (json == null) break;

                AgentEvent agentEvt = AgentEvent.FromJson(json);
                if (agentEvt != null)
                {
                    HandleAgentEvent(agentEvt);
                }
            }
        }

        /// <summary>
        /// Central sink for both delivery modes, always on the UI thread. It counts the event, logs
        /// first-response latency, possibly shows the indicator, drops done, user, bash_*, thinking
        /// and post-interrupt error events, and turns everything else into a chat message.
        /// </summary>
        private void HandleAgentEvent(AgentEvent evt)
        {
            _eventCount++;
            IxrevikLogger.Debug("Event received", new { type = evt.type, len = evt.content?.Length ?? 0, content = evt.content });

            if (_awaitingFirstResponse)
            {
                _awaitingFirstResponse = false;
                IxrevikLogger.Info("Agent first response", new { type = evt.type, elapsedMs = (int)(DateTime.UtcNow - _lastSendTime).TotalMilliseconds });
            }

            // A first event of any type other than done, user or info while idle switches the
            // indicator on, even if the busy timer has not yet seen sx_is_busy return 1.
            if (evt.type != "done" && evt.type != "user" && evt.type != "info" && !_wasBusy)
            {
                _wasBusy = true;
                ShowThinking();
            }

            // done ends the turn: it hides the indicator, clears the interrupt flag and adds no
            // chat entry.
            if (evt.type == "done")
            {
                IxrevikLogger.Info("Agent turn complete", new { elapsedMs = (int)(DateTime.UtcNow - _lastSendTime).TotalMilliseconds });
                HideThinking();
                _wasInterrupted = false;
                return;
            }

            // SendInput adds the user's text itself, so user events are not shown again.
            if (evt.type == "user")
                return;

            if (evt.type == "bash_start" || evt.type == "bash_output" || evt.type == "bash_done")
                return;

            if (evt.type == "thinking")
                return;

            // After an Escape interrupt, error events are hidden until the next done.
            if (evt.type == "error" && _wasInterrupted)
                return;

            // Missing fields get defaults: an event with type null and content null becomes an
            // "info" message with empty content.
            _messageSequence++;
            var msg = new ChatMessage
            {
                Sequence = _messageSequence,
                Type = evt.type ?? "info",
                Content = evt.content ?? "",
                Timestamp = DateTime.Now
            };
            _messages.Add(msg);
            ScrollToBottom();
        }

        /// <summary>
        /// StartSpinner does nothing if the spinner is already running, but the elapsed timer is
        /// restarted; elapsed seconds count from _lastSendTime even when the busy timer triggered
        /// this.
        /// </summary>
        private void ShowThinking()
        {
            _wasBusy = true;
            ThinkingIndicator.Visibility = Visibility.Visible;
            StartSpinner();
            StartElapsedTimer();
            ScrollToBottom();
            SetStatusBar("Thinking...", true);
            StatusText.Text = "Agent thinking...";
            UpdatePlaceholderBusy(true);
        }

        /// <summary>
        /// Restores the idle state that ShowThinking changed, including the placeholder text;
        /// _wasBusy is cleared before UpdatePlaceholderBusy runs.
        /// </summary>
        private void HideThinking()
        {
            ThinkingIndicator.Visibility = Visibility.Collapsed;
            StopSpinner();
            StopElapsedTimer();
            _wasBusy = false;
            SetStatusBar("Connected", true);
            StatusText.Text = "Ready";
            UpdatePlaceholderBusy(false);
        }

        /// <summary>
        /// Reacts only to edges: sx_is_busy returning 1 while idle shows the indicator, and
        /// anything else while busy hides it. Exceptions are swallowed on every tick.
        /// </summary>
        private void BusyTimer_Tick(object sender, EventArgs e)
        {
            if (!_initialized || _shuttingDown) return;

            try
            {
                bool busy = IxrevikInterop.sx_is_busy() == 1;
                if (busy && !_wasBusy)
                {
                    ShowThinking();
                }
                else if (!busy && _wasBusy)
                {
                    HideThinking();
                }
            }
            catch (Exception)
            {
                // Silently ignore — don't spam logs
            }
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            SendInput();
        }

        /// <summary>
        /// While the suggestion popup is open, Up and Down move the selection within its bounds,
        /// Tab or Enter accepts it, and Escape closes the popup without interrupting; other keys
        /// fall through. Otherwise Escape interrupts and Enter without Shift sends, while
        /// Shift+Enter is not handled here.
        /// </summary>
        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Handle slash popup navigation
            if (SlashPopup.IsOpen)
            {
                if (e.Key == Key.Down)
                {
                    e.Handled = true;
                    if (SlashList.SelectedIndex < SlashList.Items.Count - 1)
                        SlashList.SelectedIndex++;
                    return;
                }
                if (e.Key == Key.Up)
                {
                    e.Handled = true;
                    if (SlashList.SelectedIndex > 0)
                        SlashList.SelectedIndex--;
                    return;
                }
                if (e.Key == Key.Tab || e.Key == Key.Return)
                {
                    e.Handled = true;
                    AcceptSlashSuggestion();
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    SlashPopup.IsOpen = false;
                    return;
                }
            }

            // Escape → interrupt
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                InterruptAgent();
                return;
            }

            if (e.Key == Key.Return && !e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                e.Handled = true;
                SendInput();
            }
        }

        /// <summary>
        /// Only acts when initialized and busy. Debounce example: Escape at 0 ms calls
        /// sx_interrupt, a second at 300 ms is ignored, a third at 600 ms calls again; the time is
        /// recorded even if the call then fails.
        /// </summary>
        private void InterruptAgent()
        {
            if (!_initialized || !_wasBusy) return;

            DateTime now = DateTime.UtcNow;
            if ((now - _lastInterruptTime).TotalMilliseconds < 500)
                return; // debounce
            _lastInterruptTime = now;

            try
            {
                int rc = IxrevikInterop.sx_interrupt();
                if (rc == 0)
                {
                    _wasInterrupted = true;
                    IxrevikLogger.Info("Agent interrupted (ESC)");
                    AddSystemMessage("⚡ Agent interrupted");
                }
            }
            catch (EntryPointNotFoundException)
            {
                IxrevikLogger.Debug("sx_interrupt not available");
            }
            catch (Exception ex)
            {
                IxrevikLogger.Error("sx_interrupt error", new { ex.Message });
            }
        }

        /// <summary>
        /// Text is trimmed first, so "  /help" counts as a slash command and whitespace-only input
        /// sends nothing. The routing order is a slash command, then a "~" enqueue, then an
        /// interrupt message if busy, otherwise a normal send.
        /// </summary>
        private void SendInput()
        {
            string text = InputBox.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return;

            if (!_initialized)
            {
                AddSystemMessage("Agent not initialized yet.");
                IxrevikLogger.Warn("User tried to send before init");
                return;
            }

            SlashPopup.IsOpen = false;

            try
            {
                // The box is cleared and refocused before the native call, whichever branch runs.
                InputBox.Clear();
                InputBox.Focus();

                IxrevikLogger.Info("User sent message", new { chars = text.Length });

                // These are set for every branch, including slash commands and enqueues, so the
                // next event logs latency against this send.
                _awaitingFirstResponse = true;
                _lastSendTime = DateTime.UtcNow;
                _sendCount++;

                int rc;
                if (text.StartsWith("/"))
                {
                    // The leading slash is removed: "/help" passes "help" to the library.
                    string cmd = text.Substring(1);
                    IxrevikLogger.Info("Slash command", new { cmd });
                    rc = IxrevikInterop.sx_slashcmd_exec(cmd);
                    if (rc != 0)
                    {
                        AddSystemMessage("Unknown command: " + text);
                        IxrevikLogger.Warn("sx_slashcmd_exec failed", new { cmd, rc });
                    }
                }
                else if (text.StartsWith("~"))
                {
                    // "~ check tests" enqueues "check tests"; a bare "~" or "~   " sends nothing
                    // and shows nothing.
                    string msg = text.Substring(1).Trim();
                    if (!string.IsNullOrEmpty(msg))
                    {
                        IxrevikLogger.Info("Enqueue message", new { chars = msg.Length });
                        rc = IxrevikInterop.sx_enqueue(msg);
                        if (rc != 0)
                        {
                            AddSystemMessage("Enqueue failed (agent not initialized)");
                            IxrevikLogger.Warn("sx_enqueue failed", new { rc });
                        }
                    }
                }
                else if (_wasBusy)
                {
                    // While busy, the text is shown as a user message and passed to
                    // sx_interrupt_message instead of starting a new turn.
                    _messageSequence++;
                    _messages.Add(new ChatMessage
                    {
                        Sequence = _messageSequence,
                        Type = "user",
                        Content = text,
                        Timestamp = DateTime.Now
                    });
                    ScrollToBottom();

                    IxrevikLogger.Info("Interrupt message (agent busy)", new { chars = text.Length });
                    rc = IxrevikInterop.sx_interrupt_message(text);
                    if (rc != 0)
                    {
                        AddSystemMessage("Agent not busy or not initialized");
                        IxrevikLogger.Warn("sx_interrupt_message failed", new { rc });
                    }
                }
                else
                {
                    _messageSequence++;
                    _messages.Add(new ChatMessage
                    {
                        Sequence = _messageSequence,
                        Type = "user",
                        Content = text,
                        Timestamp = DateTime.Now
                    });
                    ScrollToBottom();

                    // Only a successful sx_send shows the indicator right away, before any event
                    // arrives.
                    rc = IxrevikInterop.sx_send(text);
                    if (rc != 0)
                    {
                        AddSystemMessage("sx_send failed with code " + rc);
                        IxrevikLogger.Error("sx_send failed", new { rc });
                    }
                    else
                    {
                        ShowThinking();
                    }
                }
            }
            catch (Exception ex)
            {
                AddSystemMessage("Send error: " + ex.Message);
                IxrevikLogger.Error("Send error", new { ex.Message, ex.StackTrace });
            }
        }

        /// <summary>
        /// Controls placeholder visibility as well as its text; the text depends on _wasBusy, so it
        /// is only correct once that flag is up to date.
        /// </summary>
        private void UpdatePlaceholder()
        {
            if (PlaceholderText != null)
            {
                PlaceholderText.Visibility = string.IsNullOrEmpty(InputBox.Text) ? Visibility.Visible : Visibility.Collapsed;
                if (string.IsNullOrEmpty(InputBox.Text))
                {
                    PlaceholderText.Text = _wasBusy ? "Type to interrupt agent... (ESC to cancel)" : "Type a message...";
                }
            }
        }

        /// <summary>
        /// Called from ShowThinking and HideThinking with the new state; it changes only the text,
        /// and only while the box is empty.
        /// </summary>
        private void UpdatePlaceholderBusy(bool busy)
        {
            if (PlaceholderText != null && string.IsNullOrEmpty(InputBox.Text))
            {
                PlaceholderText.Text = busy ? "Type to interrupt agent... (ESC to cancel)" : "Type a message...";
            }
        }

        /// <summary>
        /// Suggestions are requested only for a single slash word: "/he" asks for "he", while
        /// "/help x" or any text with a space closes the popup. No result, an empty list or an
        /// exception also closes it.
        /// </summary>
        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholder();

            if (!_initialized) return;

            string text = InputBox.Text;
            if (text != null && text.StartsWith("/") && !text.Contains(" "))
            {
                try
                {
                    string json = IxrevikInterop.SlashCmdSuggest(text.Substring(1));
                    if (json != null)
                    {
                        // Parse JSON array of suggestions
                        List<string> suggestions = ParseSlashSuggestions(json);
                        if (suggestions.Count > 0)
                        {
                            SlashList.Items.Clear();
                            foreach (string s in suggestions)
                                SlashList.Items.Add(s);
                            SlashList.SelectedIndex = 0;
                            SlashPopup.IsOpen = true;
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignore suggestion errors
                }
            }

            SlashPopup.IsOpen = false;
        }

        /// <summary>
        /// Accepts an array of objects or of strings. {"name":"help","description":"Show help"}
        /// becomes "/help  —  Show help", a missing description leaves "/help  —  ", items without
        /// a name are skipped, and malformed JSON yields an empty list.
        /// </summary>
        private List<string> ParseSlashSuggestions(string json)
        {
            var list = new List<string>();
            try
            {
                // Array of objects with a "name" property, or array of strings
                object[] items = _jsonSerializer.Deserialize<object[]>(json);
                if (items != null)
                {
                    foreach (object item in items)
                    {
                        if (item is Dictionary<string, object> dict)
                        {
                            string name = dict.ContainsKey("name") ? dict["name"]?.ToString() : null;
                            string desc = dict.ContainsKey("description") ? dict["description"]?.ToString() : "";
                            if (name != null)
                            {
                                if (!name.StartsWith("/")) name = "/" + name;
                                list.Add(name + "  —  " + desc);
                            }
                        }
                        else if (item is string str)
                        {
                            list.Add(str);
                        }
                    }
                }
            }
            catch
            {
                // Fallback: empty list
            }
            return list;
        }

        private void SlashList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            AcceptSlashSuggestion();
        }

        private void AcceptSlashSuggestion()
        {
            // The selected item is a string built by ParseSlashSuggestions or taken as given from
            // the array.
            string selected = SlashList.SelectedItem as string;
            if (selected != null)
            {
                // Extract just the command name (before the " — ")
                string cmdName = selected.Split(new[] { "  —  " }, StringSplitOptions.None)[0].Trim();
                // The trailing space leaves the caret ready for arguments and makes
                // InputBox_TextChanged close the popup on its next run.
                InputBox.Text = cmdName + " ";
                InputBox.CaretIndex = InputBox.Text.Length;
                SlashPopup.IsOpen = false;
                InputBox.Focus();
            }
        }

        /// <summary>
        /// Logging only: a repo-local sessions folder is preferred over the one in the user
        /// profile, and the newest subfolder by LastWriteTimeUtc is described. Any IO or parse
        /// error is logged at debug level and ignored.
        /// </summary>
        private void LogSessionDetails(string repoPath)
        {
            try
            {
                // Find the .ixrevik directory with the latest session
                string sessionsDir = null;
                string[] candidates = new[]
                {
                    Path.Combine(repoPath, ".ixrevik", "sessions"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixrevik", "sessions")
                };

                foreach (string candidate in candidates)
                {
                    if (Directory.Exists(candidate))
                    {
                        sessionsDir = candidate;
                        break;
                    }
                }

                if (sessionsDir == null)
                {
                    IxrevikLogger.Debug("No .ixrevik/sessions folder found", new { candidates = string.Join("; ", candidates) });
                    return;
                }

                var dirInfo = new DirectoryInfo(sessionsDir);
                var sessions = dirInfo.GetDirectories();
                if (sessions.Length == 0)
                {
                    IxrevikLogger.Debug("Sessions folder empty", new { sessionsDir });
                    return;
                }

                // Find the most recent session by last write time
                DirectoryInfo latest = null;
                foreach (var s in sessions)
                {
                    // Strictly greater, so on equal times the first folder listed stays selected.
                    if (latest == null || s.LastWriteTimeUtc > latest.LastWriteTimeUtc)
                        latest = s;
                }

                string sessionPath = latest.FullName;
                string metaPath = Path.Combine(sessionPath, "meta.json");
                string configSnapshotPath = Path.Combine(sessionPath, "config-snapshot.txt");

                // Log session path and contents
                var files = latest.GetFiles();
                var dirs = latest.GetDirectories();
                var contents = new List<string>();
                foreach (var f in files) contents.Add(f.Name + " (" + f.Length + " bytes)");
                foreach (var d in dirs) contents.Add(d.Name + "/");

                IxrevikLogger.Info("Session folder", new
                {
                    path = sessionPath,
                    name = latest.Name,
                    contents = string.Join(", ", contents)
                });

                // Log meta.json
                if (File.Exists(metaPath))
                {
                    string metaJson = File.ReadAllText(metaPath);
                    IxrevikLogger.Info("Session meta.json", new { session = latest.Name, content = metaJson });
                }

                // Log config snapshot
                if (File.Exists(configSnapshotPath))
                {
                    string[] lines = File.ReadAllLines(configSnapshotPath);
                    // A line is kept if, once trimmed, it starts with one of these prefixes: "
                    // MODEL=x " is kept as "MODEL=x", while "THINKING_BUDGET=5" matches its own
                    // key and not "THINKING=". The break stops after the first matching prefix, so
                    // each line is added once.
                    string[] keyStarts = { "PROVIDER=", "MODEL=", "STREAMING=", "LOG_LEVEL=", "THINKING=", "THINKING_BUDGET=", "TOOLS=", "MCP=", "EMIT_SESSION_TRACKING=", "USAGE_TRACKING=", "HOOKS_ENABLED=", "PATCH_EDIT=" };
                    var relevant = new List<string>();
                    foreach (string l in lines)
                    {
                        string trimmed = l.Trim();
                        foreach (string key in keyStarts)
                        {
                            if (trimmed.StartsWith(key))
                            {
                                relevant.Add(trimmed);
                                break;
                            }
                        }
                    }
                    IxrevikLogger.Info("Session config snapshot", new { session = latest.Name, entries = string.Join(", ", relevant) });
                }
            }
            catch (Exception ex)
            {
                IxrevikLogger.Debug("Failed to log session details", new { ex.Message });
            }
        }

        /// <summary>
        /// Before init only the local field changes. After init, sx_chdir must return 0 and not
        /// throw, or the displayed folder stays as it was.
        /// </summary>
        private void CwdButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Select working directory";
                dlg.SelectedPath = _currentWorkingDirectory;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string newCwd = dlg.SelectedPath;
                    if (_initialized)
                    {
                        try
                        {
                            int rc = IxrevikInterop.sx_chdir(newCwd);
                            if (rc != 0)
                            {
                                AddSystemMessage("Failed to change directory to: " + newCwd);
                                IxrevikLogger.Error("sx_chdir failed", new { path = newCwd, rc });
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            IxrevikLogger.Error("sx_chdir exception", new { ex.Message });
                            AddSystemMessage("Failed to change directory to: " + newCwd);
                            return;
                        }
                    }
                    _currentWorkingDirectory = newCwd;
                    UpdateCwdDisplay();
                    IxrevikLogger.Info("CWD changed", new { path = newCwd });
                }
            }
        }

        private void UpdateCwdDisplay()
        {
            string cwd = _currentWorkingDirectory;
            // Only paths longer than 45 characters with more than three segments are shortened.
            // "C:\Users\name\source\repos\project\src\feature" (46 chars) becomes
            // "C:\...\src\feature"; a long path with three or fewer segments is shown in full.
            if (cwd.Length > 45)
            {
                // Truncate in the middle with dots, preserving start and end
                string[] parts = cwd.Split(Path.DirectorySeparatorChar);
                if (parts.Length > 3)
                {
                    cwd = parts[0] + Path.DirectorySeparatorChar + "..." + Path.DirectorySeparatorChar + parts[parts.Length - 2] + Path.DirectorySeparatorChar + parts[parts.Length - 1];
                }
            }
            CwdText.Text = cwd;
        }

        /// <summary>
        /// The dot gets one fixed color when connected and another otherwise, with a new brush on
        /// each call.
        /// </summary>
        private void SetStatusBar(string text, bool connected)
        {
            StatusBarText.Text = text;
            if (connected)
            {
                StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A6E3A1"));
            }
            else
            {
                StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6C7086"));
            }
        }

        /// <summary>
        /// Info-type entries with sequence 0, used for status and error notes that do not come from
        /// the agent.
        /// </summary>
        private void AddSystemMessage(string text)
        {
            _messages.Add(new ChatMessage
            {
                Sequence = 0,
                Type = "info",
                Content = text,
                Timestamp = DateTime.Now
            });
            ScrollToBottom();
        }

        private void ScrollToBottom()
        {
            if (MessagesScrollViewer != null)
            {
                MessagesScrollViewer.ScrollToEnd();
            }
        }

        #region Title Bar & Window Controls

        /// <summary>
        /// A double-click toggles maximize. Dragging from maximized first restores the window so
        /// the cursor keeps its relative horizontal spot.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
                return;
            }
            if (WindowState == WindowState.Maximized)
            {
                // Preserve relative mouse position when restoring from maximized state
                Point pos = e.GetPosition(this);
                Point screenPos = PointToScreen(pos);
                // Example: clicking at x=960 on a 1920-wide maximized window gives 0.5; with a
                // restored width of 800, Left becomes screenX − 400, so the cursor sits
                // mid-window, and Top keeps the cursor's distance from the window's top.
                double relativeX = pos.X / ActualWidth;
                WindowState = WindowState.Normal;
                MaximizeButton.Content = "□";
                Left = screenPos.X - RestoreBounds.Width * relativeX;
                Top = screenPos.Y - pos.Y;
                DragMove();
                return;
            }
            DragMove();
        }

        /// <summary>
        /// Keeps the button glyph in line with state changes that come from outside the button,
        /// such as system gestures.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                MaximizeButton.Content = "❐";
            }
            else
            {
                MaximizeButton.Content = "□";
            }
        }

        /// <summary>
        /// Any running timer is replaced. Each second it shows whole seconds since _lastSendTime;
        /// the cast truncates, so 12.7 s shows "Thinking... 12s".
        /// </summary>
        private void StartElapsedTimer()
        {
            StopElapsedTimer();
            _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _elapsedTimer.Tick += (s, ev) =>
            {
                int elapsed = (int)(DateTime.UtcNow - _lastSendTime).TotalSeconds;
                ThinkingText.Text = "Thinking... " + elapsed + "s";
            };
            ThinkingText.Text = "Thinking...";
            _elapsedTimer.Start();
        }

        private void StopElapsedTimer()
        {
            if (_elapsedTimer != null)
            {
                _elapsedTimer.Stop();
                _elapsedTimer = null;
            }
            if (ThinkingText != null)
                ThinkingText.Text = "Thinking...";
        }

        /// <summary>
        /// Does nothing if already running. At 8 degrees every 30 ms, one full turn takes 45 ticks,
        /// about 1.35 s; the modulo keeps the angle in 0–359.
        /// </summary>
        private void StartSpinner()
        {
            if (_spinnerTimer != null) return;
            _spinnerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _spinnerTimer.Tick += (s, ev) =>
            {
                SpinnerRotation.Angle = (SpinnerRotation.Angle + 8) % 360;
            };
            _spinnerTimer.Start();
        }

        /// <summary>
        /// Resets the angle so the next start begins from upright.
        /// </summary>
        private void StopSpinner()
        {
            if (_spinnerTimer != null)
            {
                _spinnerTimer.Stop();
                _spinnerTimer = null;
            }
            SpinnerRotation.Angle = 0;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ToggleMaximize()
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                MaximizeButton.Content = "□";
            }
            else
            {
                WindowState = WindowState.Maximized;
                MaximizeButton.Content = "❐";
            }
        }



        #endregion

        /// <summary>
        /// Order matters: the flag goes first so queued dispatcher actions bail out, and the
        /// callback is given null before sx_shutdown. Timers are stopped, the library is shut down
        /// only if sx_init succeeded, and the static instance is cleared. The logger is flushed
        /// last so the exit lines are written.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _shuttingDown = true;

            int elapsedSec = (int)(DateTime.UtcNow - _sessionStartTime).TotalSeconds;
            IxrevikLogger.Info("Session summary", new { elapsedSec, sendCount = _sendCount, eventCount = _eventCount });

            // Only callback mode registered a delegate, so only then is null passed; any error
            // here is ignored so shutdown goes on.
            if (_useCallbackMode)
            {
                try { IxrevikInterop.sx_set_callback(null); } catch { }
            }
            if (_pollTimer != null) _pollTimer.Stop();
            if (_busyTimer != null) _busyTimer.Stop();

            IxrevikLogger.Info("Main window closing — shutting down agent");
            if (_initialized)
            {
                try
                {
                    IxrevikInterop.sx_shutdown();
                }
                catch (Exception)
                {
                    // Ignore shutdown errors
                }
            }

            _instance = null;
            IxrevikLogger.Info("App exiting");
            IxrevikLogger.Flush();
        }
    }
}
