/*
 * Runs a WPF window that drives a serial-port instrument through the decode object. Commands go
 * out with send_cmd, and replies come back to the cmd_* handlers registered in the constructor,
 * which update shared fields, the Person resource and two DataTables. One DispatcherTimer keeps
 * the serial port list current. The other starts only after a link reply and, on each tick, sends
 * a link request, a threshold read, a pending threshold write or the next record request,
 * depending on flags the buttons set. Threshold slots are read into the threshold array first;
 * UpThresholdData copies them to the grid and, when an upload was asked for, starts pulling
 * records, which cmd_updata grades against those slots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DordeNex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 静态变量

        /// <summary>
        /// Title shown on every message box this window raises with a caption.
        /// </summary>
        private const string Caption = "PON";

        /// <summary>
        /// Indices into the three-element limit arrays. GetTestRes expects the pass limit at 0,
        /// alarm at 1 and invalid at 2, which is the order the limits sit in each threshold slot.
        /// </summary>
        private const int PASS = 0;

        private const int ALARM = 1;

        private const int INVALID = 2;

        /// <summary>
        /// Relative path, so it is resolved against the process working directory rather than the
        /// executable's folder.
        /// </summary>
        private const string XmlPath = ".//Config.xml";

        /// <summary>
        /// The first file found in this folder becomes the logo image.
        /// </summary>
        private const string LogoDirPath = ".//Logo";

        /// <summary>
        /// Created before the save dialog opens; the dialog itself starts in the Save folder under
        /// the startup path.
        /// </summary>
        private const string SaveDirPath = ".//Save";

        #endregion

        /// <summary>
        /// 出厂设置
        /// </summary>
        private readonly bool bFactoryMode;

        /// <summary>
        /// 自动更新阈值线程
        /// </summary>
        private readonly UpThreDelegate upThreDelegate;

        #region 成员变量并初始化

        /// <summary>
        /// Polls the registry for serial ports every 100 ms from construction onwards, whether or
        /// not a device is linked.
        /// </summary>
        private readonly DispatcherTimer dPortTimer = new DispatcherTimer();

        /// <summary>
        /// Enabled only in Connect_Click after a link reply arrives; each 200 ms tick sends the
        /// request or requests chosen by DTimer_Tick.
        /// </summary>
        private readonly DispatcherTimer dTimer = new DispatcherTimer();

        /// <summary>
        /// Holds the serial port as sys_port and passes each incoming command code to the handler
        /// registered for it in the constructor.
        /// </summary>
        private readonly decode portDecode = new decode();

        private bool beginEdit;

        /// <summary>
        /// 加载DataGrid列名
        /// </summary>
        private List<string> dgColumnName;

        /// <summary>
        /// 测试数据
        /// </summary>
        private DataTable dtTestData;

        /// <summary>
        /// 阈值数据
        /// </summary>
        private DataTable dtThreData;

        /// <summary>
        /// Readings from the last uploaded record, rounded to one decimal in cmd_updata before they
        /// are graded.
        /// </summary>
        private double dW1Value;

        private double dW2Value;

        private double dW3Value;

        /// <summary>
        /// 是否启用LOGO
        /// </summary>
        private bool isEnableLogo;

        /// <summary>
        /// Set by cmd_link when the device answers and cleared on disconnect; most buttons return
        /// at once while it is false.
        /// </summary>
        private bool isLink;

        /// <summary>
        /// 是否发送读取阈值数据
        /// </summary>
        private bool isSendReadThr;

        /// <summary>
        /// 是否发送设置阈值
        /// </summary>
        private bool isSendSetThr;

        /// <summary>
        /// 是否发送更新请求
        /// </summary>
        private bool isSendUpData;

        /// <summary>
        /// 是否更新测试数据
        /// </summary>
        private bool isUpTestData;

        /// <summary>
        /// LOGO图片路径
        /// </summary>
        private string logoPath;

        /// <summary>
        /// 加载DataTable列名
        /// </summary>
        private List<string> lvColumnName;

        /// <summary>
        /// 语言
        /// </summary>
        private string msgCalComplete;

        private string msgChooseDelete;

        private string msgChooseWave;

        private string msgConfirmClearData;

        private string msgConfirmDelete;

        private string msgConfirmResetFactory;

        private string msgConnectPort;

        private string msgConnectSuccess;

        private string msgCoverThre;

        private string msgDataUploadOver;

        private string msgDestAddr;

        private string msgDisConnectPort;

        private string msgNoTestData;

        private string msgPowerSuccessCal;

        private string msgResetFactory;

        private string msgSetSuccess;

        private string msgUsingThre;

        /// <summary>
        /// Resource object from the window's XAML that receives the company name, device version,
        /// wave list, address and live readings.
        /// </summary>
        private readonly Person person;

        /// <summary>
        /// 端口号
        /// </summary>
        private int portCount;

        /// <summary>
        /// 端口名
        /// </summary>
        private string portName;

        /// <summary>
        /// Result strings set by LangChange_SelectionChanged. GetTestRes returns them and
        /// cmd_updata compares them by value, so they must be set before any record is graded.
        /// </summary>
        private string resFail;

        private string resPass;

        private string resWarn;

        /// <summary>
        /// 阈值
        /// </summary>
        private readonly string[,] threshold = new string[10, 12];

        /// <summary>
        /// Index of the threshold grid row last right-clicked, or -1 when none. SetThreshold reads
        /// it, and cmd_set_thr accepts only an acknowledgement for slot selectRow + 1.
        /// </summary>
        private int selectRow = -1;

        /// <summary>
        /// 被选中阈值序号
        /// </summary>
        private byte threDataIndex = 1;

        /// <summary>
        /// Payload of the pending threshold write. SetThreshold rebuilds it, and DTimer_Tick
        /// resends it on every tick until the write is acknowledged.
        /// </summary>
        private byte[] txBuff = new byte[256];

        /// <summary>
        /// 设置阈值数据
        /// </summary>
        private readonly double[] w1Limit = new double[3];

        /// <summary>
        /// Scratch limits that cmd_updata refills for every slot it scans.
        /// </summary>
        private readonly double[] w2Limit = new double[3];

        private readonly double[] w3Limit = new double[3];

        /// <summary>
        /// 测试数据序号
        /// </summary>
        private ushort testDataIndex;

        #endregion

        public MainWindow()
        {
            InitializeComponent();
            dPortTimer.IsEnabled = true;
            dPortTimer.Interval = TimeSpan.FromMilliseconds(100);
            dPortTimer.Tick += DPortTimer_Tick;
            dTimer.Interval = TimeSpan.FromMilliseconds(200);
            dTimer.Tick += DTimer_Tick;
            // The Person resource must be fetched before LoadXmlDoc writes the company name into
            // it.
            person = (Person)FindResource("KeyPerson");
            // LoadXmlDoc sets isEnableLogo, which LoadLogo reads, so these two calls must stay in
            // this order.
            LoadXmlDoc();
            // Both tables are created and bound before the reply handlers that write to them are
            // registered below.
            LoadLvData();
            LoadDgThreshold();
            LoadLogo();
            portDecode.star_decode();
            // Each reply code is bound to a handler that gets the payload and the sender's
            // address; handlers put message boxes and row adds inside Dispatcher.Invoke.
            portDecode.add_cmd(CMDS.CMD_LINK, cmd_link);
            portDecode.add_cmd(CMDS.CMD_PUSH_CAL, cmd_cal);
            portDecode.add_cmd(CMDS.CMD_PUSH_OPM, cmd_comcal);
            portDecode.add_cmd(CMDS.CMD_PUSH_DEF_CAL, cmd_def_cal);
            portDecode.add_cmd(CMDS.CMD_PUSH_SET_ADDR, cmd_set_addr);
            portDecode.add_cmd(CMDS.CMD_PUSH_UPDATA, cmd_updata);
            portDecode.add_cmd(CMDS.CMD_PUSH_ZERO, cmd_zero);
            portDecode.add_cmd(CMDS.CMD_PUSH_READTHR, cmd_readthr);
            portDecode.add_cmd(CMDS.CMD_PUSH_READrelatethr, cmd_relatethr);
            portDecode.add_cmd(CMDS.CMD_PUSH_SET_THR, cmd_set_thr);
            portDecode.add_cmd(CMDS.CMD_PUSH_DEL, cmd_del_record);
            portDecode.add_cmd(CMDS.CMD_SET_TIME, cmd_set_time);
            portDecode.add_cmd(CMDS.CMD_PUSH_dbm, cmd_read_dbm);
        }

        #region 加载文件

        private void LoadXmlDoc()
        {
            // An empty EnableLogo value leaves the logo disabled; any other text must be a boolean
            // string, or Convert.ToBoolean throws.
            person.CompanyName = XmlHelper.GetValue(XmlPath, "Setting/CompanyName");
            var logoString = XmlHelper.GetValue(XmlPath, "Setting/EnableLogo");
            if (!string.IsNullOrEmpty(logoString))
                isEnableLogo = Convert.ToBoolean(logoString);
        }

        private void LoadLogo()
        {
            // Disabling only collapses the logo area; the image below is still looked up and
            // loaded.
            if (!isEnableLogo)
            {
                RowLogo.Height = GridLength.Auto;
                GridLogo.Visibility = Visibility.Collapsed;
            }

            var dirLogo = new DirectoryInfo(LogoDirPath);
            if (!dirLogo.Exists)
                return;
            // The loop keeps the first entry GetFiles returns and stops; GetFiles does not promise
            // any particular order.
            var fileLogo = dirLogo.GetFiles();
            if (fileLogo.Length > 0)
            {
                foreach (var fileInfo in fileLogo)
                {
                    logoPath = fileInfo.FullName;
                    break;
                }
            }

            // When no file was found, logoPath is still null and building the Uri throws. That
            // exception, and any other here, is swallowed and the logo stays empty.
            try
            {
                var logoImage = new BitmapImage(new Uri(logoPath, UriKind.Absolute));
                LogoSource.Source = logoImage;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        #endregion

        #region delegate

        private delegate MessageBoxResult MessageShowDelegate(string msgText);

        public delegate void UpMessageBox();

        public delegate void UpThreDelegate();

        #endregion

        #region 消息提示框

        /// <summary>
        /// Offers OK only; the result is returned but callers of the info box ignore it.
        /// </summary>
        private static MessageBoxResult MessageInfoImage(string msgText)
        {
            return MessageBox.Show(msgText, Caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Offers OK and Cancel; callers treat Cancel as abandoning the action.
        /// </summary>
        private static MessageBoxResult MessageWarnImage(string msgText)
        {
            return MessageBox.Show(msgText, Caption, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
        }


        #endregion 

        #region 发送请求

        /// <summary>
        /// 定时发送
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DTimer_Tick(object sender, EventArgs e)
        {
            // Several flags can be set at once; each flag that is set sends its request in this
            // same tick, in this order.
            if (isSendUpData)
            {
                // Requests the record at testDataIndex as a little-endian uint16. The index
                // advances only when cmd_updata gets a reply, so an unanswered request is repeated
                // on the next tick. For example, after two records the index is 2 and bytes 02 00
                // go out.
                var data = BitConverter.GetBytes(testDataIndex);
                portDecode.send_cmd(CMDS.CMD_PUSH_UPDATA, data, 2);
            }
            if (isSendSetThr)
            {
                // Resent on every tick until cmd_set_thr clears the flag. The 50 bytes cover the
                // SN, the name and nine floats (2 + 10 + 36 = 48).
                portDecode.send_cmd(CMDS.CMD_PUSH_SET_THR, txBuff, 50);
            }
            if (isSendReadThr)
            {
                // threDataIndex counts slots 1 to 10 and moves on only in cmd_readthr, on a
                // matching reply. Once it reaches 11, reading stops, the index is reset for the
                // next read, and the grid is filled.
                if (threDataIndex > 10)
                {
                    isSendReadThr = false;
                    threDataIndex = 1;
                    Dispatcher.Invoke(new UpThreDelegate(UpThresholdData));
                }
                else
                {
                    var buffer = new byte[100];
                    buffer[0] = threDataIndex;
                    buffer[1] = 0;
                    // The slot number goes in byte 0; the same slot is asked for again on each
                    // tick until its reply arrives.
                    portDecode.send_cmd(CMDS.CMD_PUSH_READTHR, buffer, 6);
                }
            }
            else
            {
                // With no threshold read running, each tick sends a link request whose two bytes
                // are 0xFF; every reply runs cmd_link again.
                var buffer = new byte[100];
                buffer[0] = 0xff;
                buffer[1] = 0xff;
                portDecode.send_cmd(CMDS.CMD_LINK, buffer, 2);
            }
        }

        #endregion

        /// <summary>
        /// 打开端口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DPortTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Each value under this key stands for one present serial port, with the port name
                // as its data.
                using (var regCom = Registry.LocalMachine.OpenSubKey(@"Hardware\DeviceMap\SerialComm"))
                {
                    if (regCom == null)
                        return;
                    var valueNames = regCom.GetValueNames();
                    // The combo box is rebuilt only when the count differs from the last rebuild;
                    // with an equal count the list is left as it is.
                    if (portCount == valueNames.Length)
                        return;

                    CboPortName.Items.Clear();
                    foreach (var valueName in valueNames)
                    {
                        var comName = (string)regCom.GetValue(valueName);
                        CboPortName.Items.Add(comName);
                        portCount = valueNames.Length;
                        // Setting the text inside the loop means the last port listed ends up
                        // selected.
                        CboPortName.Text = comName;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Called before the save dialog so that the relative Save folder exists.
        /// </summary>
        private static void EnsureDirectory(string dir)
        {
            //是否已经存在
            if (!File.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        #region 事件

        private static void LoadLangFile(string langfileName)
        {
            //打开并读取资源文件
            var collection = Application.Current.Resources.MergedDictionaries;
            // Replacing index 0 requires that the application's merged dictionaries already hold
            // an entry there; the new language file takes the place of the old one.
            collection[0] = new ResourceDictionary { Source = new Uri(langfileName, UriKind.RelativeOrAbsolute) };
        }


        /// <summary>
        /// Sends the default-calibration command with no payload; the reply goes to cmd_def_cal,
        /// which shows the factory-reset message.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            portDecode.send_cmd(CMDS.CMD_PUSH_DEF_CAL, null, 0);
        }

        // waveCalCmd 1310= 16 19 以及4个字节
        private void CalibrationWave1_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
                return;
            if (TbWaveA.Text == "")
            {
                return;
            }
            try
            {
                // float.Parse uses the current culture, so the decimal separator follows the
                // system setting; an unreadable entry ends up in the FormatException handler
                // below.
                var arg = float.Parse(TbWaveA.Text);
                var buffer = new byte[100];
                // cmd_cal reads these two bytes back as little-endian and prints them in hex: 0x10
                // + 0x13 × 256 = 0x1310, shown as "1310".
                buffer[0] = 0x10; // 16
                buffer[1] = 0x13; // 19
                // The float fills bytes 2 to 5, which is why 6 bytes are sent.
                ByteConvertHelper.Object2Bytes(arg).CopyTo(buffer, 2);
                if (bFactoryMode)
                    portDecode.send_cmd(CMDS.CMD_PUSH_FAC_CAL, buffer, 6);
                else
                    portDecode.send_cmd(CMDS.CMD_PUSH_CAL, buffer, 6);
            }
            catch (FormatException exc)
            {
                MessageBox.Show(exc.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void CalibrationWave2_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
                return;
            if (TbWaveB.Text == "")
            {
                return;
            }
            try
            {
                var arg = float.Parse(TbWaveB.Text);
                var buffer = new byte[100];
                // Same layout as CalibrationWave1_Click; cmd_cal prints these two bytes as "1490".
                buffer[0] = 0x90; // 144
                buffer[1] = 0x14; // 20
                ByteConvertHelper.Object2Bytes(arg).CopyTo(buffer, 2);
                if (bFactoryMode)
                    portDecode.send_cmd(CMDS.CMD_PUSH_FAC_CAL, buffer, 6);
                else
                    portDecode.send_cmd(CMDS.CMD_PUSH_CAL, buffer, 6);
            }
            catch (FormatException exc)
            {
                MessageBox.Show(exc.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void CalibrationWave3_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
                return;
            if (TbWaveC.Text == "")
            {
                return;
            }
            try
            {
                var arg = float.Parse(TbWaveC.Text);
                var buffer = new byte[100];
                // Same layout again; cmd_cal prints these two bytes as "1550".
                buffer[0] = 0x50; // 80
                buffer[1] = 0x15; // 21
                ByteConvertHelper.Object2Bytes(arg).CopyTo(buffer, 2);
                if (bFactoryMode)
                    portDecode.send_cmd(CMDS.CMD_PUSH_FAC_CAL, buffer, 6);
                else
                    portDecode.send_cmd(CMDS.CMD_PUSH_CAL, buffer, 6);
            }
            catch (FormatException exc)
            {
                MessageBox.Show(exc.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // An empty table means no prompt and no command to the device.
            if (dtTestData.Rows.Count == 0)
                return;
            var result = MessageBox.Show(msgConfirmClearData, Caption, MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (result != MessageBoxResult.OK)
                return;
            dtTestData.Clear();
            var buffer = new byte[100];
            buffer[0] = 0xff;
            buffer[1] = 0xff;
            // The local table is cleared first; the delete command then carries both bytes as
            // 0xFF, in the same two-byte field where Delete_Click sends a record number.
            portDecode.send_cmd(CMDS.CMD_PUSH_DEL, buffer, 2);
        }

        private void cmd_cal(byte[] arg, byte addr)
        {
            // Little-endian 16-bit value shown in hex before the message; for bytes 10 13 that is
            // 0x1310, printed "1310".
            var wave = arg[0] + arg[1] * 256;
            Dispatcher.Invoke(new Action(() => MessageBox.Show(wave.ToString("x") + msgCalComplete, Caption, MessageBoxButton.OK)));
        }

        private void cmd_comcal(byte[] arg, byte addr)
        {
            // Reply to the CMD_PUSH_OPM request sent by CommonPowerCal_Click.
            Dispatcher.Invoke(new Action(() => MessageBox.Show(msgCalComplete, Caption, MessageBoxButton.OK)));
        }

        private void cmd_def_cal(byte[] arg, byte addr)
        {
            Dispatcher.Invoke(new Action(() => MessageBox.Show(msgResetFactory, Caption, MessageBoxButton.OK)));
        }

        private void cmd_del_record(byte[] arg, byte addr)
        {
        }

        private void SendSetTime()
        {
            var buffer = new byte[256];
            var rtc = DateTime.Now;
            // The year goes out as an offset from 2000 so it fits in one byte; month and day stay
            // 1-based as DateTime gives them, the same form cmd_updata decodes.
            buffer[0] = (byte)(rtc.Year - 2000);
            buffer[1] = (byte)rtc.Month;
            buffer[2] = (byte)rtc.Day;
            buffer[3] = (byte)rtc.Hour;
            buffer[4] = (byte)rtc.Minute;
            portDecode.send_cmd(CMDS.CMD_SET_TIME, buffer, 5);
        }

        private void cmd_link(byte[] arg, byte addr)
        {
            // The device clock is set on every link reply, before the link flag is raised.
            SendSetTime();
            isLink = true;
            var msg = string.Format("{0}{1}\r\n{2}", msgDestAddr, addr, msgConnectSuccess);
            Dispatcher.Invoke(new MessageShowDelegate(MessageInfoImage), msg);
            string machineType = string.Empty;
            // A reply without a payload still counts as linked; only the device details are
            // skipped.
            if (arg == null)
            {
                return;
            }
            // Payload layout: 10 bytes of text, then int16 values at bytes 10, 12, 14 and 16. The
            // last one is the number of int16 entries that follow from byte 18; a count of 3 reads
            // entries at 18, 20 and 22.
            for (int i = 0; i < 10; i++)
                machineType += (char)arg[i];

            short oledMajor = BitConverter.ToInt16(arg, 10);
            short oledMinor = BitConverter.ToInt16(arg, 12);
            short armMajor = BitConverter.ToInt16(arg, 14);
            short waveListLen = BitConverter.ToInt16(arg, 16);
            var waveList = new ObservableCollection<short>();
            for (int i = 0; i < waveListLen; i++)
            {
                waveList.Add(BitConverter.ToInt16(arg, 18 + 2 * i));
            }
            // The int16 values at bytes 10, 12 and 14 form the version text; 1, 2 and 5 give
            // "1.2.5".
            person.Version = string.Format("{0}.{1}.{2}", oledMajor, oledMinor, armMajor);
            machineType = machineType.Trim('\0');
            person.OpmWaveList = waveList;
            person.Com_address = addr;
        }

        private void cmd_read_dbm(byte[] arg, byte addr)
        {
            // Floats at bytes 2, 6, 10 and 14, each rounded to two decimals and shown with a dBm
            // suffix, plus an int16 at byte 18; bytes 0 and 1 are not read. Person is written here
            // without Dispatcher.Invoke.
            var dW1 = Math.Round(BitConverter.ToSingle(arg, 2), 2);
            var dW2 = Math.Round(BitConverter.ToSingle(arg, 6), 2);
            var dW3 = Math.Round(BitConverter.ToSingle(arg, 10), 2);
            var dOpm = Math.Round(BitConverter.ToSingle(arg, 14), 2);
            var opmWaveValue = BitConverter.ToInt16(arg, 18);
            person.Wave1Value = $"{dW1}dBm";
            person.Wave2Value = $"{dW2}dBm";
            person.Wave3Value = $"{dW3}dBm";
            person.OpmWave = opmWaveValue.ToString();
            person.OpmValue = $"{dOpm}dBm";
        }

        /// <summary>
        /// The reply layout is the SN as int16 at bytes 0–1, a 10-byte name at byte 2, and nine
        /// floats from byte 12. A reply whose SN is the current request's slot is stored in
        /// threDataIndex - 1, and only then does the index move on.
        /// </summary>
        private void cmd_readthr(byte[] arg, byte addr)
        {
            if (arg == null)
                return;
            var sn = BitConverter.ToInt16(arg, 0); //int类型每一位齐平
            // A resent request can bring a second reply for a slot already stored; only the
            // reply whose SN is the requested slot is taken.
            if (sn != threDataIndex)
                return;
            for (var i = 0; i < 9; i++)
            {
                var v = BitConverter.ToSingle(arg, 12 + i * 4);
                // Limits are kept as invariant-culture text so that SetThreshold and cmd_updata
                // parse them back the same way whatever the system culture.
                threshold[threDataIndex - 1, i] = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            }
            // Column 10 holds the slot number and column 11 the name; column 9 is never written.
            threshold[threDataIndex - 1, 10] = Convert.ToString(sn);
            // Trim strips the spaces that SetThreshold pads names with to fill the 10 bytes.
            threshold[threDataIndex - 1, 11] = Encoding.Default.GetString(arg, 2, 10).Trim();
            threDataIndex++;
        }

        private void cmd_relatethr(byte[] arg, byte addr)
        {
            if (arg == null)
                return;
            // The int16 at bytes 2 and 3 is the number of records using this slot; zero or less
            // lets the edit go ahead without asking.
            var count = BitConverter.ToInt16(arg, 2);
            if (count <= 0)
                return;
            var msg = string.Format(msgUsingThre, count);
            Dispatcher.Invoke(new Action(() =>
            {
                // Cancel abandons the grid edit; OK leaves the cell open for editing.
                var result = MessageBox.Show(msg, Caption, MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Cancel)
                    dgThreshold.CancelEdit();
            }));

        }

        private void cmd_set_addr(byte[] arg, byte addr)
        {
            // The int16 at bytes 0 and 1 is shown as a number in an info box.
            var msg = BitConverter.ToInt16(arg, 0).ToString();
            Dispatcher.Invoke(new MessageShowDelegate(MessageInfoImage), msg);
        }

        private void cmd_set_thr(byte[] arg, byte addr)
        {
            if (arg == null)
                return;
            // The first byte must equal the 1-based slot of the selected row. Any other reply is
            // ignored and the write keeps being resent.
            if (arg[0] != selectRow + 1)
                return;
            // Clearing selectRow means a later SetThreshold needs a fresh right-click on a row.
            selectRow = -1;
            isSendSetThr = false;
            Dispatcher.Invoke(new MessageShowDelegate(MessageInfoImage), msgSetSuccess);
        }

        /// <summary>
        /// Grades one reading against limits held as [pass, alarm, invalid] in descending order.
        /// Pass means limit[ALARM] &lt;= value &lt; limit[PASS]; Warn means limit[INVALID] &lt;=
        /// value &lt; limit[ALARM]; anything else is Fail, including values at or above
        /// limit[PASS]. With limits {-8, -25, -28}: -20 gives Pass, -26 gives Warn, -30 gives Fail,
        /// and -5 also gives Fail. If the limits are equal or ascending, both ranges are empty and
        /// every reading fails.
        /// </summary>
        private string GetTestRes(double value, double[] limit)
        {
            if (value < limit[PASS] && value >= limit[ALARM])
            {
                return resPass;
            }
            if (value < limit[ALARM] && value >= limit[INVALID])
            {
                return resWarn;
            }
            return resFail;
        }

        private void cmd_updata(byte[] arg, byte addr)
        {
            // The index advances on every reply, including the closing null one, so after n
            // records it ends at n + 1. With no records, the first null reply makes it 1 and "no
            // test data" is shown; after three records it becomes 4 and the upload-finished
            // message is shown.
            ++testDataIndex;
            //是否有测试数据
            if (arg == null)
            {
                // A null payload ends the upload, so the timer stops asking for records.
                isSendUpData = false;

                if (testDataIndex <= 1)
                {
                    Dispatcher.Invoke(new MessageShowDelegate(MessageInfoImage), msgNoTestData);
                }
                else
                {
                    Dispatcher.Invoke(new MessageShowDelegate(MessageInfoImage), msgDataUploadOver);
                }
                return;
            }
            // Bytes 13 to 17 are added to this base as year offset, month, day, hour and minute;
            // month and day are 1-based, hence the minus one.
            var time = new DateTime(2000, 1, 1, 0, 0, 0);
            // Three floats at bytes 0, 4 and 8 are rounded to one decimal before grading; byte 12
            // is the threshold slot number the record was measured against.
            dW1Value = Math.Round(BitConverter.ToSingle(arg, 0), 1);
            dW2Value = Math.Round(BitConverter.ToSingle(arg, 4), 1);
            dW3Value = Math.Round(BitConverter.ToSingle(arg, 8), 1);
            int threNum = arg[12];
            time = time.AddYears(arg[13]);
            time = time.AddMonths(arg[14] - 1);
            time = time.AddDays(arg[15] - 1);
            time = time.AddHours(arg[16]);
            time = time.AddMinutes(arg[17]);
            // The name is 8 ASCII bytes from byte 19; byte 18 is not read.
            var dataName = Encoding.ASCII.GetString(arg, 19, 8);
            string threNumText = null;
            string dataLevel = null;
            string threName = null;
            var waveResults = new ObservableCollection<string>();
            // All ten slots are scanned, so if two slots carry the same number the last one wins.
            // A slot that was never loaded holds null text, which converts to 0 and never equals a
            // number string.
            for (var i = 0; i < 10; i++)
            {
                var threSn = threshold[i, 10];
                for (var j = 0; j < 3; j++)
                {
                    w1Limit[j] = Convert.ToDouble(threshold[i, j], CultureInfo.InvariantCulture);
                    w2Limit[j] = Convert.ToDouble(threshold[i, j + 3], CultureInfo.InvariantCulture);
                    w3Limit[j] = Convert.ToDouble(threshold[i, j + 6], CultureInfo.InvariantCulture);
                }
                // Slots are matched by comparing the record's threshold number as a string with
                // column 10. When no slot matches, waveResults stays empty and the values are
                // shown ungraded.
                if (threNum.ToString().Equals(threSn))
                {
                    threNumText = threNum.ToString();
                    threName = threshold[i, 11];
                    var w1Res = GetTestRes(dW1Value, w1Limit);
                    var w2Res = GetTestRes(dW2Value, w2Limit);
                    var w3Res = GetTestRes(dW3Value, w3Limit);
                    waveResults.Add(w1Res);
                    waveResults.Add(w2Res);
                    waveResults.Add(w3Res);
                    // The overall level is the worst of the three: Pass only when all three
                    // pass, Fail when any fails, else Warn, so Pass, Warn, Pass gives Warn.
                    if (w1Res == resPass && w2Res == resPass && w3Res == resPass)
                        dataLevel = resPass;
                    else if (w1Res != resFail && w2Res != resFail && w3Res != resFail)
                        dataLevel = resWarn;
                    else
                        dataLevel = resFail;
                }
            }
            // Graded values are shown as "value (result)", such as "-20 (Pass)"; ungraded ones
            // show the bare value, and the slot and level columns stay null.
            var graded = waveResults.Count > 0;
            var w1Text = graded ? string.Format("{0} ({1})", dW1Value, waveResults[0]) : dW1Value.ToString();
            var w2Text = graded ? string.Format("{0} ({1})", dW2Value, waveResults[1]) : dW2Value.ToString();
            var w3Text = graded ? string.Format("{0} ({1})", dW3Value, waveResults[2]) : dW3Value.ToString();
            var rowValues = new List<object>
            {
                testDataIndex,
                dataName,
                w1Text,
                w2Text,
                w3Text,
                threNumText,
                threName,
                dataLevel,
                time
            };
            // Values are placed by position, so rowValues must follow the column order of
            // lvColumnName.
            var newTestDataRow = dtTestData.NewRow();
            for (var i = 0; i < rowValues.Count; i++)
            {
                newTestDataRow[i] = rowValues[i];
            }
            // The row is added and scrolled into view on the UI thread; after the add there is at
            // least one item, so count - 1 is valid.
            Dispatcher.Invoke(new Action(() =>
            {
                dtTestData.Rows.Add(newTestDataRow);
                var count = LvUpLoadData.Items.Count;
                LvUpLoadData.ScrollIntoView(LvUpLoadData.Items[count - 1]);
            }));
        }

        private void cmd_set_time(byte[] arg, byte addr)
        {
        }

        private void cmd_zero(byte[] arg, byte addr)
        {
            // Reads 32 int32 values from 128 bytes and prints them in four groups of eight under
            // the labels below.
            var zero = new int[32];
            string msg = null;
            for (var i = 0; i < 32; i++)
            {
                zero[i] = BitConverter.ToInt32(arg, 4 * i);
            }
            msg += "1310 zero ";
            for (var i = 0; i < 8; i++)
            {
                msg = string.Concat(msg, zero[i], "  ");
            }
            msg += "\r\n 1490 zero ";
            for (var i = 0; i < 8; i++)
            {
                msg = string.Concat(msg, zero[i + 8], "  ");
            }
            msg += "\r\n 1550 zero ";
            for (var i = 0; i < 8; i++)
            {
                msg = string.Concat(msg, zero[i + 16], "  ");
            }
            msg += "\r\n OPM zero ";
            for (var i = 0; i < 8; i++)
            {
                msg = string.Concat(msg, zero[i + 24], "  ");
            }
            Dispatcher.Invoke(new Action(() => MessageBox.Show(msg, Caption, MessageBoxButton.OK)));
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Pressing again while linked closes the port, clears the link flag and resets the
            // button text.
            if (isLink)
            {
                portDecode.sys_port.Close();
                isLink = false;
                Connect.Content = msgConnectPort;
                return;
            }
            // The port name can only be changed while the port is closed; if the name is rejected,
            // the error is shown and Open is still attempted.
            if (!portDecode.sys_port.IsOpen)
            {
                try
                {
                    portDecode.sys_port.PortName = CboPortName.Text;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            try
            {
                portDecode.sys_port.Open();
                // The empty command asks the device to answer. The UI thread then sleeps 300 ms,
                // and isLink is true afterwards only if cmd_link ran in that time; otherwise the
                // port is closed and the timer is not started.
                portDecode.send_cmd(CMDS.CMD_NULL, null, 0);
                Thread.Sleep(300);
                if (!isLink)
                {
                    portDecode.sys_port.Close();
                    return;
                }
                dTimer.IsEnabled = true;
                Connect.Content = msgDisConnectPort;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void dgThreshold_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // A right-click records the row index for SetThreshold and focuses that row; Handled
            // stops the event from routing further.
            e.Row.MouseRightButtonDown += (objsender, args) =>
            {
                args.Handled = true;
                var row = objsender as DataGridRow;
                if (row != null)
                {
                    selectRow = row.GetIndex();
                    row.Focus();
                }
            };
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (dtTestData.Rows.Count == 0)
                return;
            var selected = (DataRowView)LvUpLoadData.SelectedItem;
            if (selected == null)
            {
                MessageWarnImage(msgChooseDelete);
                return;
            }
            var result = MessageWarnImage(msgConfirmDelete);
            if (result == MessageBoxResult.Cancel)
                return;
            // Column 0 holds the record number that cmd_updata assigned from testDataIndex.
            var serialNum = selected.Row.ItemArray[0];
            dtTestData.Rows.Remove(selected.Row);
            var buffer = new byte[100];
            // The displayed number goes out as a little-endian uint16, like the upload's index.
            BitConverter.GetBytes(Convert.ToUInt16(serialNum)).CopyTo(buffer, 0);
            portDecode.send_cmd(CMDS.CMD_PUSH_DEL, buffer, 2);
        }

        private void FactoryReset_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
                return;
            var result = MessageWarnImage(msgConfirmResetFactory);
            if (result == MessageBoxResult.Cancel)
                return;
            var buffer = new byte[1];
            portDecode.send_cmd(CMDS.CMD_PUSH_FACTORY_RESET, buffer, 0);
        }

        private void GridBeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (!isLink)
                return;
            // The 0-based grid row index goes in byte 0; cmd_relatethr handles the reply and may
            // cancel this edit.
            var rowIndex = e.Row.GetIndex();
            var buffer = new byte[100];
            buffer[0] = (byte)rowIndex;
            buffer[1] = 0;
            portDecode.send_cmd(CMDS.CMD_PUSH_READrelatethr, buffer, 2);
        }

        private void RemoveDarkCurrent_Click(object sender, RoutedEventArgs e)
        {
            portDecode.send_cmd(CMDS.CMD_PUSH_DEF_CAL, null, 0);
        }

        private void SaveData_Click(object sender, RoutedEventArgs e)
        {
            // Only the rows currently in the list view are saved, in their displayed order.
            var count = LvUpLoadData.Items.Count;
            if (count == 0)
                return;
            var saveTable = new DataTable();
            var headers = new List<string>();
            // Each language gives nine headers, matching the nine columns of dtTestData, so the
            // ItemArray values can be added position by position.
            switch (LangChange.SelectedIndex)
            {
                case 0:
                    headers.Add("Number");
                    headers.Add("DataName");
                    headers.Add("ONT:1310nm");
                    headers.Add("OLT:1490nm");
                    headers.Add("VIDEO:1550nm");
                    headers.Add("ThresholdNumber");
                    headers.Add("ThresholdName");
                    headers.Add("DataLevel");
                    headers.Add("DateTime");
                    break;
                case 1:
                    headers.Add("序号");
                    headers.Add("数据名称");
                    headers.Add("ONT:1310nm");
                    headers.Add("OLT:1490nm");
                    headers.Add("VIDEO:1550nm");
                    headers.Add("阈值序号");
                    headers.Add("阈值名称");
                    headers.Add("数据等级");
                    headers.Add("日期时间");
                    break;
                case 2:
                    headers.Add("Resultado No");
                    headers.Add("Nombre");
                    headers.Add("ONT:1310nm");
                    headers.Add("OLT:1490nm");
                    headers.Add("VIDEO:1550nm");
                    headers.Add("Umbral No.");
                    headers.Add("Nombre Umbral");
                    headers.Add("Veredicto");
                    headers.Add("Fecha/Hora");
                    break;
            }
            foreach (var header in headers)
            {
                saveTable.Columns.Add(header);
            }
            for (var i = 0; i < count; i++)
            {
                var rowView = LvUpLoadData.Items[i] as DataRowView;
                if (rowView == null)
                    continue;
                saveTable.Rows.Add(rowView.Row.ItemArray);
            }
            // The default file name is the current local time written as yyyyMMddHHmmss.
            var fileName = DateTime.Now.ToString("yyyyMMddHHmmss");
            var startupPath = System.Windows.Forms.Application.StartupPath;
            EnsureDirectory(SaveDirPath);
            var saveDialog = new System.Windows.Forms.SaveFileDialog
            {
                InitialDirectory = startupPath + "\\Save",
                Filter = "excel files (*.xls)|*.xls",
                FilterIndex = 2,
                RestoreDirectory = true,
                FileName = fileName
            };
            var dialogResult = saveDialog.ShowDialog();
            if (dialogResult == System.Windows.Forms.DialogResult.Cancel)
                return;
            var filePath = saveDialog.FileName;
            ExcelHelper.DataTableToExcel(saveTable, "", filePath);
        }

        private void SetThreshold(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = MessageWarnImage(msgCoverThre);
                if (result == MessageBoxResult.Cancel)
                    return;
                // The layout mirrors what cmd_readthr parses: an int16 SN at byte 0, the name from
                // byte 2 padded with spaces (32) to 10 bytes, then nine floats from byte 12.
                txBuff = new byte[256];
                // With no row chosen, selectRow is -1 and the row lookup throws
                // IndexOutOfRangeException, which the outer handler shows.
                var sn = Convert.ToInt16(dtThreData.Rows[selectRow]["SN"]);
                var bytes = BitConverter.GetBytes(sn);
                Array.Copy(bytes, 0, txBuff, 0, 2);
                var name = dtThreData.Rows[selectRow]["Name"].ToString();
                name = name.Trim();
                var nameLength = name.Length;
                for (var i = 0; i < nameLength; i++)
                {
                    // Each character is cast straight to one byte; the name "AB" gives 0x41 0x42
                    // followed by eight spaces.
                    txBuff[i + 2] = (byte)name[i];
                }
                if (nameLength < 10)
                {
                    for (var i = 0; i < 10 - nameLength; i++)
                    {
                        txBuff[2 + nameLength + i] = 32;
                    }
                }
                var limits = new float[9];
                for (var i = 0; i < 9; i++)
                {
                    try
                    {
                        // Grid columns 2 to 10 hold the nine limits, parsed in the invariant
                        // culture that cmd_readthr writes them in. A limit that fails to parse is
                        // reported and nothing is sent.
                        limits[i] = Convert.ToSingle(dtThreData.Rows[selectRow][i + 2], CultureInfo.InvariantCulture);
                        bytes = BitConverter.GetBytes(limits[i]);
                        Array.Copy(bytes, 0, txBuff, 12 + i * 4, 4);
                    }
                    catch (FormatException ex)
                    {
                        MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                }
                // The command itself goes out from DTimer_Tick and is repeated until cmd_set_thr
                // sees the acknowledgement.
                isSendSetThr = true;
            }
            catch (IndexOutOfRangeException ex)
            {
                MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void LoadLvData()
        {
            // cmd_updata and SaveData_Click rely on this column order, because both fill rows by
            // position.
            lvColumnName = new List<string>
            {
                "SerialNum",
                "DataName",
                "W1Ont",
                "W2Olt",
                "W3Video",
                "ThreNum",
                "ThreName",
                "TestResult",
                "CurTime"
            };
            dtTestData = new DataTable();
            foreach (var columnName in lvColumnName)
            {
                dtTestData.Columns.Add(columnName);
            }
            LvUpLoadData.ItemsSource = dtTestData.DefaultView;
        }

        private void LoadDgThreshold()
        {
            // SN and Name come first, then nine limit columns in the same order as threshold
            // columns 0 to 8, so grid cell 2 + j holds threshold column j. Every column is typed
            // as string.
            dgColumnName = new List<string>
            {
                "SN",
                "Name",
                "W1Pass",
                "W1Alarm",
                "W1Invalid",
                "W2Pass",
                "W2Alarm",
                "W2Invalid",
                "W3Pass",
                "W3Alarm",
                "W3Invalid"
            };
            dtThreData = new DataTable();
            foreach (var columnName in dgColumnName)
            {
                dtThreData.Columns.Add(columnName, typeof(string));
            }
            dgThreshold.ItemsSource = dtThreData.DefaultView;
        }

        private void UpData_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
                return;
            // Shows the first tab and starts a threshold read. Once the read finishes,
            // UpThresholdData sees isUpTestData and starts the record upload, so records are
            // graded against freshly read slots.
            tabControl.SelectedIndex = 0;
            dtThreData.Rows.Clear();
            isSendReadThr = true;
            isUpTestData = true;
        }

        private void UpThreshold_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
                return;
            // Reads the thresholds only; isUpTestData is left as it is.
            tabControl.SelectedIndex = 1;
            dtThreData.Rows.Clear();
            isSendReadThr = true;
        }

        private void UpThresholdData()
        {
            // All ten slots are added, including any never filled, which show as empty cells.
            for (var i = 0; i < 10; i++)
            {
                var row = dtThreData.NewRow();
                row["SN"] = threshold[i, 10];
                row["Name"] = threshold[i, 11];
                for (var j = 0; j < 9; j++)
                {
                    row[2 + j] = threshold[i, j];
                }
                dtThreData.Rows.Add(row);
            }
            // The table is cleared and the index reset here, so the first record request asks for
            // index 0 and the first record gets number 1.
            if (isUpTestData)
            {
                dtTestData.Clear();
                isSendUpData = true;
                testDataIndex = 0;
                isUpTestData = false;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Ends the whole process, so the decoder and both timers stop with the window.
            Environment.Exit(0);
        }

        private void LangChange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each case loads the matching XAML dictionary and sets the same full set of message
            // and result strings.
            switch (LangChange.SelectedIndex)
            {
                case 0:
                    LoadLangFile(".\\lang\\en-us.xaml");
                    msgChooseWave = "Please select the wavelength which need to check!";
                    // A format string whose {0} receives the record count from cmd_relatethr.
                    msgUsingThre = "{0} Data is using the threshold\r\n，Do you need to change the threshold?";
                    msgSetSuccess = "Set successfully!";
                    msgConnectPort = "Connect";
                    msgDisConnectPort = "Disconnect";
                    msgChooseDelete = "Please choose a line to be deleted!";
                    msgConfirmDelete = "Confirm Delete this data?";
                    msgConfirmClearData = "Confirm Clear All Test datas?";
                    msgCoverThre = "The instrument threshold will be covered by the current threshold, whether to continue?";
                    msgDestAddr = "DestAddress:";
                    msgConnectSuccess = "Connect Successful!";
                    msgCalComplete = "Calibration Complete!";
                    msgResetFactory = "Restore factory settings successfully！";
                    msgConfirmResetFactory = "Confirm recovery factory set?";
                    msgNoTestData = "There is no test data!";
                    msgDataUploadOver = "Test Data Upload Over!";
                    resPass = "Pass";
                    resFail = "Fail";
                    resWarn = "Warn";
                    // The button text follows the current link state.
                    Connect.Content = isLink ? "DisConnect" : "Connect";
                    break;
                case 1:
                    LoadLangFile(".\\lang\\zh-cn.xaml");
                    msgChooseWave = "请选择需校验的波长!";
                    msgUsingThre = "{0} 个数据正在使用该阈值\r\n，是否需要修改该阈值?";
                    msgSetSuccess = "设置成功!";
                    msgConnectPort = "连接";
                    msgDisConnectPort = "断开连接";
                    msgChooseDelete = "请选择需删除行!";
                    msgConfirmDelete = "确认删除?";
                    msgConfirmClearData = "确认清空当前测试记录?";
                    msgCoverThre = "仪表阈值将会被当前阈值覆盖,是否继续?";
                    msgDestAddr = "目标地址:";
                    msgConnectSuccess = "连接成功!";
                    msgCalComplete = "校准完成!";
                    msgResetFactory = "恢复出厂设置成功!";
                    msgConfirmResetFactory = "确认恢复出厂设置?";
                    msgNoTestData = "当前无测试数据!";
                    msgDataUploadOver = "数据上传完成!";
                    resPass = "Pass";
                    resFail = "Fail";
                    resWarn = "Warn";
                    Connect.Content = isLink ? "断开连接" : "连接";
                    break;
                case 2:
                    LoadLangFile(".\\lang\\sp.xaml");
                    msgChooseWave = "Por favor seleccionar la longitud de onda que desea revisar!";
                    msgUsingThre = "{0} Se está usando este umbral \r\n，desea cambiar este?";
                    msgSetSuccess = "Configuraciónexitosa!";
                    msgConnectPort = "Conectar";
                    msgDisConnectPort = "Desconectar";
                    msgChooseDelete = " Por favor escoger una línea para ser borrada!";
                    msgConfirmDelete = "Confirma borrar este resultado?";
                    msgConfirmClearData = "Confirma borrar todos los resultados?";
                    msgCoverThre = "El umbral será cambiado por el presente valor, desea continuar?";
                    msgDestAddr = "Dirección de destino";
                    msgConnectSuccess = "Conexiónexitosa!";
                    msgCalComplete = "Calibrado con !";
                    msgResetFactory = "Restauración de la configuración de fábrica exitosa!";
                    msgConfirmResetFactory = "Desea recuperar la configuración de fábrica?";
                    msgNoTestData = "No hay resultados de prueba!";
                    msgDataUploadOver = "Resultados cargados!";
                    resPass = "Pasa";
                    resFail = "Falla";
                    resWarn = "Adv";
                    Connect.Content = isLink ? "Desconectado " : "Conexión ";
                    break;
            }
        }

        private void CommandBinding_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The connect command can always run; Connect_Click does its own state checks.
            e.CanExecute = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // If this changes the selection, LangChange_SelectionChanged runs and fills the
            // message and result strings before any reply is graded.
            LangChange.SelectedIndex = 0;
        }

        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Toggles the connection with the same logic as the button; Connect_Click does not use
            // its sender or arguments.
            Connect_Click(this, null);
        }

        private void CommonPowerCal_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
                return;
            if (cboCommonPower.SelectedIndex == -1)
            {
                MessageBox.Show(msgChooseWave, Caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            if (cboCommonPower.Text == "")
            {
                return;
            }
            if (tbCommonPower.Text == "")
            {
                return;
            }
            try
            {
                var buffer = new byte[100];
                var power = float.Parse(tbCommonPower.Text);
                var waveIndex = cboCommonPower.SelectedIndex;
                // Byte 0 is the 0-based index of the chosen wave in cboCommonPower, followed by
                // the float at bytes 2 to 5; the reply goes to cmd_comcal.
                buffer[0] = (byte)waveIndex;
                buffer[1] = 0;
                ByteConvertHelper.Object2Bytes(power).CopyTo(buffer, 2);
                portDecode.send_cmd(CMDS.CMD_PUSH_OPM, buffer, 6);
            }
            catch (FormatException exc)
            {
                MessageBox.Show(exc.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        #endregion
    }
}
