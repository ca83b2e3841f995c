/*
 * Holds the entries of a stored value card registration form and checks them one field at a time.
 * Each field has a brush the view binds to: gray for a placeholder, black for accepted input and
 * red for rejected input. Fields start at uppercase placeholder strings, and Validate treats a
 * field still equal to its placeholder the same as an empty one. A caller passes Validate a field
 * name and gets back how many problems that field has, and every call also rebuilds FullName from
 * the two name fields. ClearField sets a named field's color to black and, for some fields,
 * empties its text.
 */
using GalaSoft.MvvmLight;
using LanguageService;
using NLog;
using System;
using System.Data;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace Kiosk.Ui.Model
{
    /// <summary>
    /// Every property setter raises PropertyChanged with its own name, so bound views refresh after
    /// each change, including changes made inside Validate.
    /// </summary>
    public class SVCRegistration : ViewModelBase
    {
        #region Private Member Declarations
        /// <summary>
        /// Used by Validate to decide whether AccountName is a phone number or an email address.
        /// </summary>
        private PhoneAttribute phoneAttrib;
        private EmailAddressAttribute emailAttrib;
        private iLanguageService kioskLanguage;
        private string _cardNumberFull;
        private string _cardNumberAuto;
        private string _cardSecurityCode;

        private string _accountName;
        private string _accountNamePrefix;
        private string _firstName;
        private string _lastName;
        private string _fullName;
        private string _password;
        private Brush _cardNumberTextColor;
        private Brush _csvColor;
        private Brush _firstNameColor;
        private Brush _lastNameColor;
        private Brush _accountNameColor;
        private Brush _passwordColor;
        /// <summary>
        /// Brush states shared by all fields: Gray for a placeholder, Black for accepted input, Red
        /// for rejected input.
        /// </summary>
        private Brush Black = Brushes.Black;
        private Brush Red = Brushes.Red;
        private Brush Gray = Brushes.Gray;
        /// <summary>
        /// These placeholders double as sentinels: Validate counts a field that still equals its
        /// placeholder as invalid.
        /// </summary>
        private string CARDNUMBER_DEFAULT = "0000 0000 0000 0000 000";
        private string CARDNUMBER_DEFAULT_AUTO = "0000 0000 0000";
        private string SECURITYCODE_DEFAULT = "CODE";
        private string FIRSTNAME_DEFAULT = "FIRST NAME";
        private string LASTNAME_DEFAULT = "LAST NAME";
        private string ACCOUNTNAME_DEFAULT = "MOBILE PHONE NUMBER OR EMAIL ADDRESS";
        private string PASSWORD_DEFAULT = "PASSWORD";
        private string QABypass = string.Empty;

        // Instance of the NLog Logger
        private Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Public Properties
        /// <summary>
        /// Holds the password placeholder separately, since Password starts null and is never set
        /// to the placeholder in this class.
        /// </summary>
        public string PasswordTextDefault { get; private set; }
        /// <summary>
        /// Set by Validate when AccountName passes as an email address and cleared when it passes
        /// as a phone number; a rejected value leaves it unchanged.
        /// </summary>
        public bool EmailIsAccountName { get; private set; }
        public string CardNumberFull
        {
            get { return _cardNumberFull; }
            set { _cardNumberFull = value; RaisePropertyChanged("CardNumberFull"); }
        }
        public string CardNumberAuto
        {
            get { return _cardNumberAuto; }
            set { _cardNumberAuto = value; RaisePropertyChanged("CardNumberAuto"); }
        }
        public string CardSecurityCode
        {
            get { return _cardSecurityCode; }
            set {
                // Keeps only digits: "12a4" becomes "124". Input with no digits, including null or
                // the placeholder "CODE", falls back to the placeholder with gray text.
                string pattern = new string(value?.Where(char.IsDigit).ToArray());
                _cardSecurityCode = string.IsNullOrEmpty(pattern) ? SECURITYCODE_DEFAULT : pattern;
                CSVColor = string.IsNullOrEmpty(pattern) ? Gray : Black;
                RaisePropertyChanged("CardSecurityCode");
            }
        }
        public string AccountName
        {
            get { return _accountName; }
            set { _accountName = value; RaisePropertyChanged("AccountName"); }
        }
        public string AccountNamePrefix
        {
            get { return _accountNamePrefix; }
            set { _accountNamePrefix = value; RaisePropertyChanged("AccountNamePrefix"); }
        }
        public string FirstName
        {
            get { return _firstName; }
            set { _firstName = value; RaisePropertyChanged("FirstName"); }
        }
        public string LastName
        {
            get { return _lastName; }
            set { _lastName = value; RaisePropertyChanged("LastName"); }
        }
        public string FullName
        {
            get { return _fullName; }
            set { _fullName = value; RaisePropertyChanged("FullName"); }
        }
        public string Password
        {
            get { return _password; }
            set { _password = value; RaisePropertyChanged("Password"); }
        }
        public Brush CardNumberTextColor
        {
            get { return _cardNumberTextColor; }
            set { _cardNumberTextColor = value; RaisePropertyChanged("CardNumberTextColor"); }
        }
        public Brush CSVColor
        {
            get { return _csvColor; }
            set { _csvColor = value; RaisePropertyChanged("CSVColor"); }
        }
        public Brush FirstNameColor
        {
            get { return _firstNameColor; }
            set { _firstNameColor = value; RaisePropertyChanged("FirstNameColor"); }
        }
        public Brush LastNameColor
        {
            get { return _lastNameColor; }
            set { _lastNameColor = value; RaisePropertyChanged("LastNameColor"); }
        }
        public Brush AccountNameColor
        {
            get { return _accountNameColor; }
            set { _accountNameColor = value; RaisePropertyChanged("AccountNameColor"); }
        }
        public Brush PasswordColor
        {
            get { return _passwordColor; }
            set { _passwordColor = value; RaisePropertyChanged("PasswordColor"); }
        }
        #endregion

        #region Constructors
        /*********************************************************************************************
         * Function Name    : SVCRegistration
         * Purpose          : Constructor class for the SVCRegistration class. This class is used to 
         *                    keep track of the stored value card registration data.
         *********************************************************************************************/
        public SVCRegistration(iLanguageService kioskLanguage)
        {
            this.kioskLanguage = kioskLanguage;
            QABypass = string.Empty;
            phoneAttrib = new PhoneAttribute();
            emailAttrib = new EmailAddressAttribute();
            EmailIsAccountName = false;
            CardNumberFull = CARDNUMBER_DEFAULT;
            CardNumberAuto = CARDNUMBER_DEFAULT_AUTO;
            CardNumberTextColor = Gray;
            // Routed through the setter, which maps the placeholder back to itself because it has
            // no digits and sets the gray color.
            CardSecurityCode = SECURITYCODE_DEFAULT;
            CSVColor = Gray;
            FirstName = FIRSTNAME_DEFAULT;
            FirstNameColor = Gray;
            LastName = LASTNAME_DEFAULT;
            LastNameColor = Gray;
            AccountName = ACCOUNTNAME_DEFAULT;
            AccountNameColor = Gray;
            // Password itself is not assigned here, so it starts null.
            PasswordTextDefault = PASSWORD_DEFAULT;
            PasswordColor = Gray;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Handles only three names; any other string does nothing. FirstName gets black text but
        /// keeps its current value, while LastName and AccountName are emptied.
        /// </summary>
        public void ClearField(string value)
        {
            switch (value)
            {
                case "FirstName":
                    FirstNameColor = Black;
                    break;
                case "LastName":
                    LastName = string.Empty;
                    LastNameColor = Black;
                    break;
                case "AccountName":
                    AccountName = string.Empty;
                    AccountNameColor = Black;
                    break;
            }
        }

        /// <summary>
        /// Checks the field named by value and returns its problem count, where zero means valid.
        /// Only the Password case can report more than one problem, and unknown names return zero.
        /// Exceptions are logged and the count reached so far is returned.
        /// </summary>
        public int Validate(string value)
        {
            int invalidCount = 0;
            try
            {
                switch (value)
                {
                    case "CardNumberFull":
                        // This is used when user chosoe manual Entry
                        if (string.IsNullOrEmpty(CardNumberFull))
                        {
                            // An empty entry is put back to its placeholder so the form shows it
                            // again, now in red.
                            CardNumberFull = CARDNUMBER_DEFAULT;
                            CardNumberTextColor = Red;
                            invalidCount++;
                        }
                        else if (CardNumberFull == CARDNUMBER_DEFAULT)
                        {
                            CardNumberTextColor = Red;
                            invalidCount++;
                        }
                        else
                        {
                            // Passes if any digit appears anywhere. The length check below counts
                            // every character, spaces included, so "1234 5678 90" (12 characters)
                            // is accepted and "1234 5678" (9) is rejected.
                            Regex pattern = new Regex(@"\d", RegexOptions.IgnoreCase);
                            if (!pattern.Match(CardNumberFull).Success)
                            {
                                CardNumberTextColor = Red;
                                invalidCount++;
                            }
                            else if (CardNumberFull.Length >= 12)
                            {
                                CardNumberTextColor = Black;
                            }
                            else
                            {
                                CardNumberTextColor = Red;
                                invalidCount++;
                            }
                        }
                        break;
                    // Same rules as the manual entry case, checked against its own shorter
                    // placeholder. Both cases write the shared CardNumberTextColor.
                    case "CardNumberAuto":
                        // This is used when user chosoe Auto Generate
                        if (string.IsNullOrEmpty(CardNumberAuto))
                        {
                            CardNumberAuto = CARDNUMBER_DEFAULT_AUTO;
                            CardNumberTextColor = Red;
                            invalidCount++;
                        }
                        else if (CardNumberAuto == CARDNUMBER_DEFAULT_AUTO)
                        {
                            CardNumberTextColor = Red;
                            invalidCount++;
                        }
                        else
                        {
                            Regex pattern = new Regex(@"\d", RegexOptions.IgnoreCase);
                            if (!pattern.Match(CardNumberAuto).Success)
                            {
                                CardNumberTextColor = Red;
                                invalidCount++;
                            }
                            else if (CardNumberAuto.Length >= 12)
                            {
                                CardNumberTextColor = Black;
                            }
                            else
                            {
                                CardNumberTextColor = Red;
                                invalidCount++;
                            }
                        }
                        break;
                    case "CSV":
                        if (string.IsNullOrEmpty(CardSecurityCode))
                        {
                            CardSecurityCode = SECURITYCODE_DEFAULT;
                            CSVColor = Red;
                            invalidCount++;
                        }
                        else if (CardSecurityCode == SECURITYCODE_DEFAULT)
                        {
                            CSVColor = Red;
                            invalidCount++;
                        }
                        else
                        {
                            // Together with the length test this requires exactly four characters
                            // that are all digits: "1234" passes, while "123" and "12345" fail.
                            Regex pattern = new Regex(@"^\d{4}", RegexOptions.IgnoreCase);
                            if (!pattern.Match(CardSecurityCode).Success || CardSecurityCode.Length != 4)
                            {
                                CSVColor = Red;
                                invalidCount++;
                            }
                            else CSVColor = Black;
                        }
                        break;
                    case "FirstName":
                        if (string.IsNullOrEmpty(FirstName))
                        {
                            FirstName = FIRSTNAME_DEFAULT;
                            FirstNameColor = Red;
                            invalidCount++;
                        }
                        else if (FirstName == FIRSTNAME_DEFAULT)
                        {
                            FirstNameColor = Red;
                            invalidCount++;
                        }
                        else
                        {
                            // \D succeeds on any non-digit character, so a name made only of
                            // digits, such as "123", is rejected while "Ann2" passes.
                            Regex pattern = new Regex(@"\D", RegexOptions.IgnoreCase);
                            if (!pattern.Match(FirstName).Success)
                            {
                                FirstNameColor = Red;
                                invalidCount++;
                            }
                            else
                            {
                                FirstNameColor = Black;
                            }
                        }
                        break;
                    case "LastName":
                        if (string.IsNullOrEmpty(LastName))
                        {
                            LastName = LASTNAME_DEFAULT;
                            LastNameColor = Red;
                            invalidCount++;
                        }
                        else if (LastName == LASTNAME_DEFAULT)
                        {
                            LastNameColor = Red;
                            invalidCount++;
                        }
                        else
                        {
                            Regex pattern = new Regex(@"\D", RegexOptions.IgnoreCase);
                            if (!pattern.Match(LastName).Success)
                            {
                                LastNameColor = Red;
                                invalidCount++;
                            }
                            else
                            {
                                LastNameColor = Black;
                            }
                        }
                        break;
                    case "AccountName":
                        if (string.IsNullOrEmpty(AccountName))
                        {
                            AccountName = ACCOUNTNAME_DEFAULT;
                            AccountNameColor = Red;
                            invalidCount++;
                        }
                        else if (AccountName == ACCOUNTNAME_DEFAULT)
                        {
                            AccountNameColor = Red;
                            invalidCount++;
                        }
                        else
                        {
                            // Phone is tried first and also needs at least ten characters; the
                            // email check runs only when the phone check fails. On success the
                            // prefix label is looked up in uppercase from the language service.
                            if (phoneAttrib.IsValid(AccountName) && AccountName.Length >= 10)
                            {
                                AccountNameColor = Black;
                                EmailIsAccountName = false;
                                AccountNamePrefix = kioskLanguage.GetValueToUpper("MOBILE_LABEL");
                            }
                            else if (emailAttrib.IsValid(AccountName))
                            {
                                AccountNameColor = Black;
                                EmailIsAccountName = true;
                                AccountNamePrefix = kioskLanguage.GetValueToUpper("EMAIL_LABEL");
                            }
                            else
                            {
                                // On rejection, EmailIsAccountName and AccountNamePrefix keep
                                // whatever an earlier successful check set.
                                AccountNameColor = Red;
                                invalidCount++;
                            }
                        }
                        break;
                    case "Password":
                        // Password starts gray and turns red only on rejection; an accepted
                        // password stays gray rather than black.
                        PasswordColor = Gray;
                        if (string.IsNullOrEmpty(Password)) { invalidCount++; }
                        if (Password == PASSWORD_DEFAULT) { invalidCount++; }
                        // With a null Password this lifted comparison is false, so null counts
                        // once. An empty string counts twice, once above and once here.
                        if (Password?.Length < 8) { invalidCount++; }
                        // The character rules run only when the basic checks all passed, which
                        // also keeps Regex.IsMatch from receiving null.
                        if (invalidCount == 0)
                        {
                            // has one upper and lower case letter
                            if (Regex.IsMatch(Password, "([A-Z])") && Regex.IsMatch(Password, "([a-z])"))
                            {
                                // has at least one digit or special character
                                if (!Regex.IsMatch(Password, @"(\d)") && !Regex.IsMatch(Password, @"(\W)"))
                                {
                                    // Example: "Abcdefgh" has both cases but no digit or non-word
                                    // character, so it fails here, while "Abcdefg1" passes.
                                    invalidCount++;
                                }
                            }
                            else
                            {
                                // Reached when either letter case is missing, as in "abcdefg1".
                                invalidCount++;
                            }
                        }

                        if (invalidCount > 0)
                        {
                            // invalid
                            Password = string.Empty;
                            // A rejected password is wiped, so the user must type it again.
                            PasswordColor = Red;
                        }
                        
                        break;
                }
            }
            catch (Exception e)
            {
                // ArgumentNullException gets its own message and any other exception is logged
                // generically. Either way the method returns instead of throwing.
                if (e is ArgumentNullException) { logger.Error(e, "The value passed into the validator was null potentially halting the stored value card registration"); }
                else { logger.Error(e, "An exception was thrown while attempting to validate a new card registration entry"); }
            }
            // Runs after every field check, not only the name fields, so FullName can be built
            // from placeholders, as in "FIRST NAME LAST NAME".
            if (!string.IsNullOrEmpty(FirstName) && !string.IsNullOrEmpty(LastName))
            {
                // stroe full name
                FullName = FirstName + " " + LastName;
            }
            else
            {
                // no value
                FullName = string.Empty;
            }
            return invalidCount;
        }
        #endregion
    }
}
