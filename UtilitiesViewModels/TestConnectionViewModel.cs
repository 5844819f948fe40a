/*
 * Backs a RabbitMQ connection-test window with one shared view model. A load command fills the
 * connection fields from a JSON config file. A test command builds a connection factory from those
 * fields and tries to open a connection off the UI thread. The field setters and the busy flag
 * re-signal the test command, so whether it can run follows CanExecuteTestConnection. Values
 * prefixed with "enc:" are decrypted only when the factory is built, so the fields keep showing
 * the stored form, and each step of a test is prepended to TB_Logs with a timestamp.
 */
namespace Utilities.ViewModels
{
    using System;
    using System.Windows;
    using System.Threading.Tasks;
    using System.IO;
    using Newtonsoft.Json;
    using RabbitMQ.Client;
    using RabbitMQ.Client.Exceptions;
    using Utilities.Commands;

    public class TestConnectionViewModel : BaseViewModel
    {
        private const string TestBtnReady = "Test connection";
        private const string TestBtnRunning = "Running test";

        /// <summary>
        /// Created once by the static constructor; the private constructor stops other code from
        /// making more instances, so every binding shares the same fields and log.
        /// </summary>
        private static TestConnectionViewModel _instance;

        private bool _isTaskActive;
        private string _str_BtnContent;
        private string _tb_logs;
        private string _rabbitMQHost;
        private string _rabbitMQVHost;
        private string _rabbitMQUsername;
        private string _rabbitMQpassword;
        private string _rabbitMQQueue;
        private ushort _rabbitMQPort;
        private bool _rabbitMQUseTLS;

        public static TestConnectionViewModel Instance => _instance;

        /// <summary>
        /// Busy flag for a running test; the setter swaps the button label and re-signals the test
        /// command, which disables the button during a test and enables it again afterwards.
        /// </summary>
        private bool IsTaskActive
        {
            get => _isTaskActive;
            set
            {
                _isTaskActive = value;
                if (_isTaskActive)
                {
                    STR_BtnContent = TestBtnRunning;
                }
                else
                {
                    STR_BtnContent = TestBtnReady;
                }

                BN_TestConnection.RaiseCanExecuteChanged();
            }
        }

        static TestConnectionViewModel()
        {
            _instance = new TestConnectionViewModel();
        }

        private TestConnectionViewModel()
        {
            // Defaults to 5672, the standard AMQP port; a loaded config replaces it.
            this.RabbitMQPort = 5672;
            this.TB_Logs = string.Empty;
            this.STR_BtnContent = TestBtnReady;
        }

        public string STR_BtnContent
        {
            get => _str_BtnContent;
            set
            {
                // Setters raise a notification only when the value actually changes, so assigning
                // the same text again does nothing.
                if (_str_BtnContent != value)
                {
                    _str_BtnContent = value;
                    RaisePropertyChanged(nameof(STR_BtnContent));
                }
            }

        }

        public string TB_Logs
        {
            get => _tb_logs;
            set
            {
                if (_tb_logs != value)
                {
                    _tb_logs = value;
                    RaisePropertyChanged(nameof(TB_Logs));
                }
            }
        }

        public string RabbitMQHost
        {
            get => _rabbitMQHost;
            set
            {
                if (_rabbitMQHost != value)
                {
                    _rabbitMQHost = value;
                    RaisePropertyChanged(nameof(RabbitMQHost));
                    // Connection fields feed CanExecuteTestConnection, so each change re-signals
                    // the test command.
                    this.BN_TestConnection.RaiseCanExecuteChanged();
                }
            }
        }

        public string RabbitMQVHost
        {
            get => _rabbitMQVHost;
            set
            {
                if (_rabbitMQVHost != value)
                {
                    _rabbitMQVHost = value;
                    RaisePropertyChanged(nameof(RabbitMQVHost));
                    this.BN_TestConnection.RaiseCanExecuteChanged();
                }
            }
        }

        public string RabbitMQUsername
        {
            get => _rabbitMQUsername;
            set
            {
                if (_rabbitMQUsername != value)
                {
                    _rabbitMQUsername = value;
                    RaisePropertyChanged(nameof(RabbitMQUsername));
                    this.BN_TestConnection.RaiseCanExecuteChanged();
                }
            }
        }

        public string RabbitMQPassword
        {
            get => _rabbitMQpassword;
            set
            {
                if (_rabbitMQpassword != value)
                {
                    _rabbitMQpassword = value;
                    RaisePropertyChanged(nameof(RabbitMQPassword));
                    this.BN_TestConnection.RaiseCanExecuteChanged();
                }
            }
        }

        public string RabbitMQQueue
        {
            get => _rabbitMQQueue;
            set
            {
                if (_rabbitMQQueue != value)
                {
                    _rabbitMQQueue = value;
                    RaisePropertyChanged(nameof(RabbitMQQueue));
                    this.BN_TestConnection.RaiseCanExecuteChanged();
                }
            }
        }

        public ushort RabbitMQPort
        {
            get => _rabbitMQPort;
            set
            {
                if (_rabbitMQPort != value)
                {
                    _rabbitMQPort = value;
                    RaisePropertyChanged(nameof(RabbitMQPort));
                    this.BN_TestConnection.RaiseCanExecuteChanged();
                }
            }
        }

        public bool RabbitMQUseTLS
        {
            get => _rabbitMQUseTLS;
            set
            {
                // TLS is not part of CanExecuteTestConnection, so unlike the other fields this
                // setter does not re-signal the command.
                if (_rabbitMQUseTLS != value)
                {
                    _rabbitMQUseTLS = value;
                    RaisePropertyChanged(nameof(RabbitMQUseTLS));
                }
            }
        }

        private DelegateCommand bN_LoadConfig;
        /// <summary>
        /// Created on first access and cached in the backing field.
        /// </summary>
        public DelegateCommand BN_LoadConfig => bN_LoadConfig ?? (bN_LoadConfig = new DelegateCommand(ExecuteLoadConfig, null));

        private void ExecuteLoadConfig(object obj)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.DefaultExt = ".config";
            openFileDialog.Filter = "Connector configs (.config)|*.config";

            var result = openFileDialog.ShowDialog();
            // ShowDialog returns a nullable bool; both false (cancelled) and null leave the fields
            // untouched.
            if (true != result)
            {
                return;
            }

            var fileName = openFileDialog.FileName;

            dynamic deserializedObject;
            try
            {
                var fileText = File.ReadAllText(fileName);
                // Deserializing to object yields a JSON token that is read through dynamic below;
                // empty text or a literal null gives null instead of an exception, hence the
                // separate check.
                deserializedObject = JsonConvert.DeserializeObject<object>(fileText);
                if (deserializedObject == null)
                {
                    MessageBox.Show("Cannot deserialize config file " + fileName, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format("Cannot deserialize config file {0} - {1}", fileName, e), "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            try
            {
                // Values are read by key name; the virtual host comes from the key RabbitMQVhost,
                // spelled with a lower-case h.
                RabbitMQHost = deserializedObject.RabbitMQHost;
                RabbitMQUsername = deserializedObject.RabbitMQUsername;
                RabbitMQPassword = deserializedObject.RabbitMQPassword;
                RabbitMQPort = deserializedObject.RabbitMQPort;
                RabbitMQVHost = deserializedObject.RabbitMQVhost;
                string isTLSEnabled = deserializedObject.IsTLSEnabled;
                // The flag is compared as text ignoring case, so "true" or "TRUE" turns TLS on, while
                // any other text, or null from a missing key, leaves it off.
                RabbitMQUseTLS = string.Equals(isTLSEnabled, "true", StringComparison.OrdinalIgnoreCase);
                // Only the first entry of RabbitMQQueues is used, and only its RabbitMQReceiveQueue
                // value.
                RabbitMQQueue = deserializedObject.RabbitMQQueues[0].RabbitMQReceiveQueue;
            }
            catch (Exception e)
            {
                // A missing port, or a missing or empty queue list, is reported instead of ending
                // the application; the fields read before it keep their new values.
                MessageBox.Show(string.Format("Cannot load config file {0} - {1}", fileName, e), "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            BN_TestConnection.RaiseCanExecuteChanged();
        }

        private void AddLogLine(string message)
        {
            // Prepends, so the newest entry is on top; e.g. at 14:03:07.250 the message "Starting
            // connection test" becomes "14:03:07.250: Starting connection test" above the older
            // text.
            this.TB_Logs = DateTime.Now.ToString("HH:mm:ss.fff") + ": " + message + Environment.NewLine + _tb_logs;
        }

        private void ClearLog()
        {
            this.TB_Logs = string.Empty;
        }

        private DelegateCommand bN_TestConnection;
        public DelegateCommand BN_TestConnection => bN_TestConnection ?? (bN_TestConnection = new DelegateCommand(ExecuteTestConnection, CanExecuteTestConnection));

        /// <summary>
        /// Requires that no test is in progress and that host, queue, username and password are
        /// non-empty; the virtual host and port are not checked.
        /// </summary>
        private bool CanExecuteTestConnection()
        {
            return
                (!this.IsTaskActive)
                && (!string.IsNullOrEmpty(RabbitMQHost))
                && (!string.IsNullOrEmpty(RabbitMQQueue))
                && (!string.IsNullOrEmpty(RabbitMQUsername))
                && (!string.IsNullOrEmpty(RabbitMQPassword))
                && (!string.IsNullOrEmpty(RabbitMQHost));
        }

        private async void ExecuteTestConnection(object obj)
        {
            AddLogLine("Starting connection test");
            // Set before the background work starts, so the button is disabled and a second test
            // cannot start.
            this.IsTaskActive = true;
            // StartNew with an async lambda returns a task of a task; Unwrap makes the await wait
            // for the inner lambda, including CreateConnectionAsync, so IsTaskActive is reset only
            // after the test has really ended.
            await Task.Factory.StartNew(async () =>
            {
                IConnection connection = null;
                try
                {
                    // Built inside the try because decrypting the fields can throw, and those
                    // failures are then logged by the handlers below.
                    var factory = this.SetupConnectionFactory();

                    AddLogLine("Got connection parameters");
                    connection = await factory.CreateConnectionAsync();
                    AddLogLine("Connection is successful");
                }
                catch (BrokerUnreachableException ex)
                {
                    AddLogLine($"Got BrokerUnreachableException - '{ex}'");
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // Decryption failures get their own message instead of the generic exception
                    // text.
                    AddLogLine("Cannot decrypt encrypted values - make sure you are running application on the same machine where string was initially encrypted");
                }
                catch (Exception ex)
                {
                    AddLogLine($"Got unexpected test connection exception - '{ex}'");
                }
                finally
                {
                    // The connection only has to prove it can be opened, so it is disposed at
                    // once; it is still null when opening failed.
                    connection?.Dispose();
                }

            }).Unwrap();
            this.IsTaskActive = false;
        }

        private ConnectionFactory SetupConnectionFactory()
        {
            var factory = new ConnectionFactory()
            {
                HostName = DecryptIfEncrypted(this.RabbitMQHost),
                UserName = DecryptIfEncrypted(this.RabbitMQUsername),
                Password = DecryptIfEncrypted(this.RabbitMQPassword),
                Port = this.RabbitMQPort,
                VirtualHost = DecryptIfEncrypted(this.RabbitMQVHost)
            };

            if (RabbitMQUseTLS)
            {
                AddLogLine("TLS is enabled - preparing extra actions");
                factory.Ssl.Enabled = true;
                // Takes the server name from the decrypted host, so the server certificate is
                // checked against the same name that is dialed.
                factory.Ssl.ServerName = factory.HostName;
                // Lets either TLS 1.2 or TLS 1.3 be negotiated.
                factory.Ssl.Version = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13;
            }

            return factory;
        }

        private string DecryptIfEncrypted(string value)
        {
            // Null, empty or blank values are returned unchanged without any decryption attempt.
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // The prefix is matched ignoring case; e.g. "ENC:abc" sends "abc" to decryption, while
            // "localhost" falls through and is returned as is.
            if (value.StartsWith("enc:", StringComparison.OrdinalIgnoreCase))
            {
                var symmetricCrypt = new CryptCmdlet.API.SymmetricCrypt(new CryptCmdlet.Workers.DPAPIWorker());
                // Trim the "enc:" prefix and pass the actual encoded value to the decryption method
                var encodedValue = value.Substring("enc:".Length);
                // Any exception thrown here propagates to ExecuteTestConnection, where it is
                // logged and the test ends.
                var result = symmetricCrypt.DecryptFromString(encodedValue, null, null);
                AddLogLine(value + " - decrypted");
                return result;
            }

            return value;
        }
    }
}
