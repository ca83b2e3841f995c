/*
 * Builds a device test report for an admin screen and emails it to an address the user enters.
 * Assigning DeviceTests rebuilds TestReport, a three-column WPF Grid of device, test, result and
 * required cells. ViewLoaded fills the kiosk name, TeamViewer ID, MAC address and localized
 * labels. SendReport writes the same DeviceTests data, with those header lines, as plain text,
 * hands it to MessageExtension as an email, and reports the outcome through MVVM Light dialog
 * messages. ViewLoaded must run before SendReport, because the email's header lines and subject
 * come from values it sets.
 */
using CreditHandler;
using Kiosk.Database;
using DeviceService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Helpers;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using MiddlewareService;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ConfigurationService;

namespace Kiosk.Ui.ViewModel
{
    public class AdminSendTestsReportViewModel : ViewModelBase
    {
        private List<DeviceTest> _deviceTests;
        private string _kioskName;
        private string _macAddress;
        private string _tvid;
        private Grid _testReport;
        private string emailAddress;
        private string _emailAddressText;
        private string _sendReportText;
        private string _cancelText;
        private iConfigurationService kioskConfig;
        private iLanguageService languageService;
        private iConfigurationService configurationService;
        private iMiddlewareService middlewareService;
        private iDeviceService deviceService;
        /// <summary>
        /// Kiosk name read from the NAME setting in ViewLoaded and used in the email subject; until
        /// ViewLoaded runs it is null, and string concatenation turns that into an empty name.
        /// </summary>
        private string name;

        public ICommand SendReportCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        /// <summary>
        /// Runs ViewLoaded, which fills the header and label properties that both the screen and
        /// the emailed report use.
        /// </summary>
        public ICommand ViewLoadedCommand { get; private set; }

        /// <summary>
        /// SendReport uses this to check EmailAddress; EmailAddressAttribute treats null as valid,
        /// so SendReport also tests for null or empty itself.
        /// </summary>
        public EmailAddressAttribute EmailValidator { get; set; }

        public List<DeviceTest> DeviceTests
        {
            get { return _deviceTests; }
            // Each assignment rebuilds TestReport from the new list; assigning null keeps the
            // previous grid, because CreateReport does nothing on null.
            set
            {
                _deviceTests = value;
                RaisePropertyChanged("DeviceTests");
                CreateReport();
            }
        }

        public string KioskName
        {
            get { return _kioskName; }
            set
            {
                _kioskName = value;
                RaisePropertyChanged("KioskName");
            }
        }

        public string MacAddress
        {
            get { return _macAddress; }
            set
            {
                _macAddress = value;
                RaisePropertyChanged("MacAddress");
            }
        }

        public string TVID
        {
            get { return _tvid; }
            set
            {
                _tvid = value;
                RaisePropertyChanged("TVID");
            }
        }

        public Grid TestReport
        {
            get { return _testReport; }
            set
            {
                _testReport = value;
                RaisePropertyChanged("TestReport");
            }
        }

        public string EmailAddress
        {
            get { return emailAddress; }
            set
            {
                emailAddress = value;
                RaisePropertyChanged("EmailAddress");
            }
        }

        public string EmailAddressText
        {
            get { return _emailAddressText; }
            set
            {
                _emailAddressText = value;
                RaisePropertyChanged("EmailAddressText");
            }
        }

        public string SendReportText
        {
            get { return _sendReportText; }
            set
            {
                _sendReportText = value;
                RaisePropertyChanged("SendReportText");
            }
        }

        public string CancelText
        {
            get { return _cancelText; }
            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }
        /// <summary>
        /// Initializes a new instance of the AdminSendTestsReportViewModel class.
        /// </summary>
        public AdminSendTestsReportViewModel(iMiddlewareService middlewareService, iDeviceService deviceService,
                                                       iLanguageService languageService, iConfigurationService configurationService)
        {
            this.middlewareService = middlewareService;
            this.deviceService = deviceService;
            this.languageService = languageService;
            this.configurationService = configurationService;

            SendReportCommand = new RelayCommand(SendReport);
            CancelCommand = new RelayCommand(Cancel);
            EmailValidator = new EmailAddressAttribute();
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
        }

        /// <summary>
        /// Labels come from the language service in upper case, and the kiosk name is also kept in
        /// name for the email subject.
        /// </summary>
        private void ViewLoaded()
        {
            name = configurationService.GetValue(SettingNames.NAME);
            KioskName = "DEVICE TESTS FOR: " + name;
            long tvid = DeviceHelper.GetTeamViewerId();
            // Zero means no TeamViewer ID and is handled here because the "#" format writes
            // nothing for zero; any other ID is written as plain digits without grouping, e.g.
            // 123456789 gives "TEAMVIEWER ID: 123456789".
            TVID = "TEAMVIEWER ID: " + (tvid == 0 ? "Not Installed" : tvid.ToString("#"));
            MacAddress = "MAC ADDRESS: " + DeviceHelper.GetMacAddress();
            EmailAddressText = languageService.GetValueToUpper("ENTER_EMAIL");
            SendReportText = languageService.GetValueToUpper("SEND_REPORT");
            CancelText = languageService.GetValueToUpper("CANCEL");
        }

        /// <summary>
        /// Lays the report out row by row, with rowCount as the next free row index, and every
        /// TextBlock shares one style (wrapping, size 14). For a device with two tests, the name
        /// sits on row 0, the TEST/RESULT/REQUIRED header on row 1, the tests on rows 2 and 3 and a
        /// blank spacer on row 4, so the next device starts at row 5.
        /// </summary>
        private void CreateReport()
        {
            if (DeviceTests != null)
            {
                int rowCount = 0;
                double fontSize = 14;

                // FindResource throws if no "Black" resource exists; the cast gives null if the
                // resource is not a SolidColorBrush, which leaves the borders without a brush.
                var border = Application.Current.FindResource("Black") as SolidColorBrush;

                var Style = new Style();
                Style.TargetType = typeof(TextBlock);

                Style.Setters.Add(new Setter { Property = TextBlock.TextWrappingProperty, Value = TextWrapping.Wrap });
                Style.Setters.Add(new Setter { Property = TextBlock.FontSizeProperty, Value = fontSize });

                // A fresh Grid replaces the old one on every rebuild; the change notification goes
                // out before the rows are filled, but the binding holds this same Grid object, so
                // children added afterwards still appear.
                TestReport = new Grid();

                // Create columns
                TestReport.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                TestReport.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                TestReport.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                foreach (DeviceTest deviceTest in DeviceTests)
                {
                    TestReport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                    TextBlock tbt = new TextBlock { Text = "DEVICE: " + deviceTest.DeviceName, Style = Style };
                    Grid.SetRow(tbt, rowCount++);
                    // The device name spans the TEST and RESULT columns.
                    Grid.SetColumnSpan(tbt, 2);
                    TestReport.Children.Add(tbt);

                    // A device with no tests gets only its name row and spacer, with no header or
                    // borders.
                    if (deviceTest.Tests.Any())
                    {
                        // Create border around row
                        for (int i = 0; i < 3; i++)
                        {
                            // Borders go in before the cell text, so the text added later to the
                            // same cell is drawn on top of them.
                            Border border1 = new Border { BorderBrush = border, BorderThickness = new Thickness(1) };
                            Grid.SetRow(border1, rowCount);
                            Grid.SetColumn(border1, i);

                            TestReport.Children.Add(border1);
                        }

                        TestReport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });




                        TextBlock tb = new TextBlock { Text = "TEST", Style = Style };
                        Grid.SetRow(tb, rowCount);

                        TestReport.Children.Add(tb);

                        TestReport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                        tb = new TextBlock { Text = "RESULT", Style = Style };
                        Grid.SetRow(tb, rowCount);
                        Grid.SetColumn(tb, 1);

                        TestReport.Children.Add(tb);

                        TestReport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                        // rowCount advances only after the third header cell, so TEST, RESULT and
                        // REQUIRED share one row.
                        tb = new TextBlock { Text = "REQUIRED", Style = Style };
                        Grid.SetRow(tb, rowCount++);
                        Grid.SetColumn(tb, 2);
                        TestReport.Children.Add(tb);

                        // Display all tests
                        foreach (Test test in deviceTest.Tests)
                        {
                            // Create border around row
                            for (int i = 0; i < 3; i++)
                            {
                                Border border1 = new Border { BorderBrush = border, BorderThickness = new Thickness(1) };
                                Grid.SetRow(border1, rowCount);
                                Grid.SetColumn(border1, i);

                                TestReport.Children.Add(border1);
                            }

                            TestReport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                            tb = new TextBlock { Text = test.Description, Style = Style };
                            Grid.SetRow(tb, rowCount);

                            TestReport.Children.Add(tb);

                            TestReport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                            // A null or empty Result falls back to the name of the test's status.
                            tb = new TextBlock { Text = String.IsNullOrEmpty(test.Result) ? test.Status.ToString() : test.Result, Style = Style };
                            Grid.SetRow(tb, rowCount);
                            Grid.SetColumn(tb, 1);

                            TestReport.Children.Add(tb);

                            TestReport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                            // Only OPTIONAL status reads as not required; every other status reads
                            // "YES".
                            tb = new TextBlock { Text = test.Status == TestStatus.OPTIONAL ? "NO" : "YES", Style = Style };
                            Grid.SetRow(tb, rowCount++);
                            Grid.SetColumn(tb, 2);

                            TestReport.Children.Add(tb);
                        }
                    }

                    TestReport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    // An empty TextBlock 10 units high keeps a gap row between devices.
                    TextBlock tbl = new TextBlock { Height = 10 };
                    Grid.SetRow(tbl, rowCount++);
                    TestReport.Children.Add(tbl);
                }
            }
        }


        //  Is the address given valid
        private void SendReport()
        {
            // Both checks must pass; otherwise the else branch opens the validation-failed dialog
            // and nothing is sent.
            if (EmailValidator.IsValid(EmailAddress) && !string.IsNullOrEmpty(EmailAddress))
            {
                if (DeviceTests != null)
                {
                    string body = string.Empty;

                    try
                    {
                        StringBuilder builder = new StringBuilder();
                        // These are the labelled strings set by ViewLoaded; if it has not run they
                        // are null, and AppendLine writes just a line break.
                        builder.AppendLine(KioskName);
                        builder.AppendLine(MacAddress);
                        builder.AppendLine(TVID);
                        builder.AppendLine();

                        foreach (DeviceTest deviceTest in DeviceTests)
                        {
                            builder.AppendLine("DEVICE: " + deviceTest.DeviceName);

                            foreach (Test test in deviceTest.Tests)
                            {
                                string optional = test.Status == TestStatus.OPTIONAL ? "NO" : "YES";
                                string result = String.IsNullOrEmpty(test.Result) ? test.Status.ToString() : test.Result;

                                // One line per test; a test described "Print" with no Result and
                                // OPTIONAL status gives "TEST: Print, RESULT: OPTIONAL, REQUIRED:
                                // NO".
                                builder.AppendLine("TEST: " + test.Description + ", RESULT: " + result + ", REQUIRED: " + optional);
                            }

                            builder.AppendLine();
                        }

                        body = builder.ToString();

                        //  Queue the message
                        MessageExtension.CreateNew(MessageTypes.EMAIL,
                                                   EmailAddress,
                                                   "Device Test Report for Kiosk " + name,
                                                   body,
                                                   null,
                                                   "");


                        // The success dialog, named EmailSent with a 2000 timeout, is requested
                        // only after the email has been queued.
                        MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage()
                        {
                            UserControlType = typeof(ReceiptEmailSentSuccessfullyControl),
                            DialogTimeout = new DialogTimeoutMessage { Name = "EmailSent", Timeout = 2000 }
                        }, "EmailSent"));

                        // The address is cleared only on success; an exception skips this line, so
                        // the entered address stays for another attempt.
                        EmailAddress = string.Empty;
                    }
                    catch (Exception ex)
                    {
                        // A failure while building or queuing is only logged; no dialog is shown.
                        logger.Error(ex, "There was an exception while attempting to generate a test report");
                    }
                }
                else
                {
                    // With no tests loaded, nothing is sent and the user sees no dialog.
                    logger.Warn("No device tests were available for reporting");
                    return;
                }

            }
            else
            {
                // The shared validation-failed view model gets this control as ReturnType and the
                // rejected address before the dialog message is sent.
                ReceiptEmailValidationFailedViewModel viewModel = SimpleIoc.Default.GetInstance<ReceiptEmailValidationFailedViewModel>();
                viewModel.ReturnType = typeof(AdminSendTestsReportControl);
                viewModel.Email = EmailAddress;

                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage()
                {
                    UserControlType = typeof(ReceiptEmailValidationFailedControl),
                    DialogTimeout = new DialogTimeoutMessage { Name = "EmailValidationFail", Timeout = 3000 }
                }, "EmailValidationFailed"));
            }
        }

        private void Cancel()
        {
            // Clears the entered address, then sends the CloseSendReport notification with no
            // control type.
            EmailAddress = String.Empty;

            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = null, }, "CloseSendReport"));
        }

        /// <summary>
        /// Shared by all instances; SendReport logs failures and missing test data through it.
        /// </summary>
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
    }
}
