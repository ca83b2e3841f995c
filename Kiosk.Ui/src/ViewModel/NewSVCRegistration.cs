/*
 * A view model for a kiosk registration form with card, name, account and password fields. Each
 * field raises a property-change notification when set and has its own brush for the text colour.
 * The constructor fills the fields with upper-cased placeholder texts from resources and paints
 * them gray. ClearField empties a name field and turns it black, ready for input. Validate(string)
 * checks one field: it puts the placeholder back when the field is empty, paints the field red or
 * black, refreshes FullName and returns an error count. Validate(int) runs the checks for one form
 * step and adds up their counts.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using System.Text.RegularExpressions;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Validation state is kept in the colour properties. Red marks a failed check, black an
    /// accepted or cleared field, and gray an untouched placeholder.
    /// </summary>
    public class NewSVCRegistration : ViewModelBase  
    {
        // Properties         
       
        public string PasswordTextDefault { get; private set; }       
        /// <summary>
        /// Only the AccountName check in Validate sets this: true for an email and false for a
        /// phone number. An invalid account name leaves the earlier value in place.
        /// </summary>
        public bool EmailIsAccountName { get; private set; }

        private string _cardNumberFull;
        public string CardNumberFull
        {
            get { return _cardNumberFull; }
            set
            {
                _cardNumberFull = value;
                RaisePropertyChanged("CardNumberFull");
            }
        }

        /// <summary>
        /// A second card-number entry. Validate(1) checks this one instead of CardNumberFull once
        /// its text differs from its placeholder.
        /// </summary>
        private string _cardNumberAuto;
        public string CardNumberAuto
        {
            get { return _cardNumberAuto; }
            set
            {
                _cardNumberAuto = value;
                RaisePropertyChanged("CardNumberAuto");
            }
        }

        private string _cardSecurityCode;
        public string CardSecurityCode
        {
            get { return _cardSecurityCode; }
            set
            {
                // Non-digits are stripped, so "12a4" is stored as "124". When no digits are left,
                // the placeholder is stored and painted gray. A placeholder without digits
                // therefore passes through unchanged.
                string temp = new string(value.Where(c => Char.IsDigit(c)).ToArray());
                _cardSecurityCode = string.IsNullOrEmpty(temp) ? this.SECURITYCODE_DEFAULT : temp;
                CSVColor = string.IsNullOrEmpty(temp) ? Gray : Black;
                RaisePropertyChanged("CardSecurityCode");
            }
        }

        private string _accountName;
        public string AccountName
        {
            get { return _accountName; }
            set
            {
                _accountName = value;
                RaisePropertyChanged("AccountName");
            }
        }

        private string _accountNamePrefix;
        public string AccountNamePrefix
        {
            get { return _accountNamePrefix; }
            set
            {
                _accountNamePrefix = value;
                RaisePropertyChanged("AccountNamePrefix");
            }
        }

        private string _firstName;
        public string FirstName
        {
            get { return _firstName; }
            set
            {
                _firstName = value;
                RaisePropertyChanged("FirstName");
            }
        }

        private string _lastName;
        public string LastName
        {
            get { return _lastName; }
            set
            {
                _lastName = value;
                RaisePropertyChanged("LastName");
            }
        }

        private string _fullName;
        public string FullName
        {
            get { return _fullName; }
            set
            {
                _fullName = value;
                RaisePropertyChanged("FullName");
            }
        }

        private string _password;
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                RaisePropertyChanged("Password");
            }
        }

        private Brush _cardNumberTextColor;
        public Brush CardNumberTextColor
        {
            get { return _cardNumberTextColor; }
            set
            {
                _cardNumberTextColor = value;
                RaisePropertyChanged("CardNumberTextColor");
            }
        }

        private Brush _csvColor;
        public Brush CSVColor
        {
            get { return _csvColor; }
            set
            {
                _csvColor = value;
                RaisePropertyChanged("CSVColor");
            }
        }

        private Brush _firstNameColor;
        public Brush FirstNameColor
        {
            get { return _firstNameColor; }
            set
            {
                _firstNameColor = value;
                RaisePropertyChanged("FirstNameColor");
            }
        }

        private Brush _lastNameColor;
        public Brush LastNameColor
        {
            get { return _lastNameColor; }
            set
            {
                _lastNameColor = value;
                RaisePropertyChanged("LastNameColor");
            }
        }

        private Brush _accountNameColor;
        public Brush AccountNameColor
        {
            get { return _accountNameColor; }
            set
            {
                _accountNameColor = value;
                RaisePropertyChanged("AccountNameColor");
            }
        }

        private Brush _passwordColor;
        public Brush PasswordColor
        {
            get { return _passwordColor; }
            set
            {
                _passwordColor = value;
                RaisePropertyChanged("PasswordColor");
            }
        }
        
        // Local Members
        PhoneAttribute phoneAttrib;
        /// <summary>
        /// These attribute instances are built once in the constructor and reused by every
        /// AccountName check.
        /// </summary>
        EmailAddressAttribute emailAttrib;        
        Brush Black = Brushes.Black;
        Brush Red = Brushes.Red;
        Brush Gray = Brushes.Gray;
        /// <summary>
        /// Validate compares field text against these exact strings, and most of them are
        /// upper-cased first. Text equal to the upper-cased placeholder therefore counts as not
        /// entered.
        /// </summary>
        string CARDNUMBER_DEFAULT = Properties.Resources.CARDNUMBER_DEFAULT;
        string CARDNUMBER_DEFAULT_AUTO = Properties.Resources.CARDNUMBER_DEFAULT_AUTO;
        string SECURITYCODE_DEFAULT = Properties.Resources.SECURITYCODE_DEFAULT.ToUpper();
        string FIRSTNAME_DEFAULT = Properties.Resources.FIRSTNAME_DEFAULT.ToUpper();
        string LASTNAME_DEFAULT = Properties.Resources.LASTNAME_DEFAULT.ToUpper();
        string ACCOUNTNAME_DEFAULT = Properties.Resources.ACCOUNTNAME_DEFAULT.ToUpper();
        string PASSWORDTEXT_DEFAULT = Properties.Resources.PASSWORD.ToUpper();
        string QABypass = string.Empty;

        // Public Methods   
        
        public NewSVCRegistration()
        {
            // Field initializers run before this body, so the resource placeholders are already
            // loaded when they are assigned below.
            phoneAttrib = new PhoneAttribute();
            emailAttrib = new EmailAddressAttribute();
            EmailIsAccountName = false;

            CardNumberFull = CARDNUMBER_DEFAULT;
            CardNumberAuto = CARDNUMBER_DEFAULT_AUTO;
            CardNumberTextColor = Gray;
            // This assignment goes through the digit-stripping setter, which also sets CSVColor
            // before the next line sets it again.
            CardSecurityCode = SECURITYCODE_DEFAULT;
            CSVColor = Gray;
            FirstName = FIRSTNAME_DEFAULT;
            FirstNameColor = Gray;
            LastName = LASTNAME_DEFAULT;
            LastNameColor = Gray;
            AccountName = ACCOUNTNAME_DEFAULT;
            AccountNameColor = Gray;            
            // Password itself is not assigned and starts null. The placeholder is exposed
            // separately through PasswordTextDefault.
            PasswordTextDefault = PASSWORDTEXT_DEFAULT;
            PasswordColor = Gray;
        }
        
        /// <summary>
        /// The argument is a property name. Names other than the three listed are ignored, so the
        /// card, security-code and password fields are never cleared here.
        /// </summary>
        public void ClearField(string value)        
        {
            switch (value)
            {
                case "FirstName":
                    FirstName = string.Empty;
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
        /// The key "CSV" selects CardSecurityCode, and other keys match property names. An unknown
        /// key adds no errors but still recomputes FullName. Most branches add at most one error,
        /// but the password branch can add two.
        /// </summary>
        public int Validate(string value)
        {
            int errCount = 0;
            switch (value)
            {
                case "CardNumberFull":
                    // An empty field gets its placeholder back, so the hint is shown again, now in
                    // red.
                    if (string.IsNullOrEmpty(CardNumberFull)) { CardNumberFull = CARDNUMBER_DEFAULT; CardNumberTextColor = Red; errCount++; }
                    else if (CardNumberFull == CARDNUMBER_DEFAULT) { CardNumberTextColor = Red; errCount++; } // in case it's the default without being empty
                    else
                    {
                        // A single digit anywhere is enough. The length test then counts every
                        // character, so "1234 5678 9012" (14 characters) passes and "12345678901"
                        // (11) fails.
                        Regex digit = new Regex(@"\d", RegexOptions.IgnoreCase);
                        if (!digit.Match(CardNumberFull).Success) { CardNumberTextColor = Red; errCount++; }
                        else
                        {
                            // Valid Digits, now validate Length
                            if (CardNumberFull.Length >= 12) { CardNumberTextColor = Black; }
                            else { CardNumberTextColor = Red; errCount++; }    
                        }
                    }
                    break;

                case "CardNumberAuto":
                    if (string.IsNullOrEmpty(CardNumberAuto)) { CardNumberAuto = CARDNUMBER_DEFAULT_AUTO; CardNumberTextColor = Red; errCount++; }
                    else if (CardNumberAuto == CARDNUMBER_DEFAULT_AUTO) { CardNumberTextColor = Red; errCount++; } // in case it's the default without being empty
                    else
                    {
                        // Same rules as the full card number. Both entries share
                        // CardNumberTextColor.
                        Regex digit = new Regex(@"\d", RegexOptions.IgnoreCase);
                        if (!digit.Match(CardNumberAuto).Success) { CardNumberTextColor = Red; errCount++; }
                        else
                        {
                            // Valid Digits, now validate Length
                            if (CardNumberAuto.Length >= 12) { CardNumberTextColor = Black; }
                            else { CardNumberTextColor = Red; errCount++; }
                        }
                    }
                    break;

                case "CSV":
                    if (string.IsNullOrEmpty(CardSecurityCode)) { CardSecurityCode = SECURITYCODE_DEFAULT; CSVColor = Red; errCount++; }
                    else if (CardSecurityCode == SECURITYCODE_DEFAULT) { CSVColor = Red; errCount++; } // in case it's the default without being empty
                    else
                    {
                        // The pattern needs four leading digits, and the length test rules out
                        // anything longer. Only exactly four digits pass: "1234" passes, while
                        // "123" and "12345" fail. The setter has already removed non-digits.
                        Regex digit = new Regex(@"^\d{4}", RegexOptions.IgnoreCase);
                        if (!digit.Match(CardSecurityCode).Success || CardSecurityCode.Length != 4) { CSVColor = Red; errCount++; }
                        else { CSVColor = Black; }
                    }
                    break;

                case "FirstName":
                    if (string.IsNullOrEmpty(FirstName)) { FirstName = FIRSTNAME_DEFAULT; FirstNameColor = Red; errCount++; }
                    else if (FirstName == FIRSTNAME_DEFAULT) { FirstNameColor = Red; errCount++; } // in case it's the default without being empty
                    else
                    {
                        // \D matches any non-digit character. A name made only of digits, such as
                        // "123", fails, while "Ann" or "Ann2" passes.
                        Regex digit = new Regex(@"\D", RegexOptions.IgnoreCase);
                        if (!digit.Match(FirstName).Success) { FirstNameColor = Red; errCount++; }
                        else { FirstNameColor = Black; }
                    }
                    break;

                case "LastName":
                    if (string.IsNullOrEmpty(LastName)) { LastName = LASTNAME_DEFAULT; LastNameColor = Red; errCount++; }
                    else if (LastName == LASTNAME_DEFAULT) { LastNameColor = Red; errCount++; } // in case it's the default without being empty
                    else
                    {
                        Regex digit = new Regex(@"\D", RegexOptions.IgnoreCase);
                        if (!digit.Match(LastName).Success) { LastNameColor = Red; errCount++; }
                        else { LastNameColor = Black; }
                    }
                    break;

                case "AccountName":
                    if (string.IsNullOrEmpty(AccountName)) { AccountName = ACCOUNTNAME_DEFAULT; AccountNameColor = Red; errCount++; }
                    else if (AccountName == ACCOUNTNAME_DEFAULT) { AccountNameColor = Red; errCount++; } // in case it's the default without being empty
                    else
                    {
                        // The phone check runs first and also requires at least 10 characters, so
                        // "5551234567" gets the mobile prefix. A shorter string that passes the
                        // phone check falls through to the email check.
                        if (phoneAttrib.IsValid(AccountName) && AccountName.Length >= 10) 
                        { 
                            AccountNameColor = Black; 
                            EmailIsAccountName = false;
                            AccountNamePrefix = Properties.Resources.MOBILE_LABEL.ToUpper();
                        }
                        else if (emailAttrib.IsValid(AccountName))
                        { 
                            AccountNameColor = Black; 
                            EmailIsAccountName = true;
                            AccountNamePrefix = Properties.Resources.EMAIL_LABEL.ToUpper();
                        }
                        else { AccountNameColor = Red; errCount++; }
                        
                    }
                    break;

                case "Password":
                    // Errors accumulate across the three basic checks. A null password adds 1
                    // error. An empty string adds 2, because it is both empty and shorter than 8.
                    PasswordColor = Gray;
                    // First we manually confirm the three most basic checks
                    if (string.IsNullOrEmpty(Password)) { errCount++; }
                    if (Password == PASSWORDTEXT_DEFAULT) { errCount++; }
                    if (Password != null && Password.Length < 8) { errCount++; }
                    // The pattern checks run only when the basic checks passed, so Password is
                    // non-null and at least 8 characters here.
                    if (errCount == 0)
                    {
                        // Regex mandates at least 1 lower, 1 upper, and either 1 digit or 1 special (at least one of these two specifically)
                        if (Regex.IsMatch(Password, "([A-Z])") && Regex.IsMatch(Password, "([a-z])"))
                        {
                            // "Password" has both cases but no digit or \W character, so it fails,
                            // while "Password1" passes. Underscore is a word character, so
                            // "Pass_word" also fails.
                            if (!Regex.IsMatch(Password, "(\\d)") && !Regex.IsMatch(Password, "(\\W)")) { errCount++; }
                        }
                        else { errCount++; }
                    }
                    if (errCount > 0) 
                    { 
                        // A rejected password is cleared rather than reset to its placeholder,
                        // unlike the other fields.
                        Password = string.Empty; 
                        PasswordColor = Red; 
                    }
                    break;
            }
            // This runs after every call, whatever the key. Placeholders are non-empty, so before
            // the names are entered FullName holds the two placeholder texts joined by a space.
            if (!string.IsNullOrEmpty(FirstName) && !string.IsNullOrEmpty(LastName))
            {
                FullName = FirstName + " " + LastName;
            }
            else { FullName = string.Empty; }
            return errCount;
        }

        /// <summary>
        /// Step 1 covers the card and security code, and step 2 covers the names, account name and
        /// password. Any other step returns 0. A total of 0 means the step passed, and every check
        /// along the way still updates colours and may reset field values.
        /// </summary>
        public int Validate(int stepValue)
        {
            int errCount = 0;
            switch(stepValue)
            {
                case 1:
                    // The auto-entered number is checked once it has changed from its placeholder.
                    // Otherwise the full card number is checked.
                    errCount += Validate(CardNumberAuto != CARDNUMBER_DEFAULT_AUTO ? "CardNumberAuto" : "CardNumberFull");
                    errCount += Validate("CSV");
                    break;
                case 2:
                    errCount += Validate("FirstName");
                    errCount += Validate("LastName");
                    errCount += Validate("AccountName");
                    errCount += Validate("Password");
                    break;
            }
            return errCount;
        }        
    }
}
