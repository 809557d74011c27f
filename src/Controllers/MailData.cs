/*
 * Holds everything needed to send one email: content, caller details, SMTP settings and parsed
 * addresses. The four-argument constructor fills the SMTP settings from the user's mailing data.
 * It falls back to a default sender and port 587 when those are invalid, and it logs rather than
 * throws on bad input, so fields can stay at their defaults or null. GetMailSubject and
 * GetMailMessage build the final subject and body from the stored text and caller fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Mail;

public class MailData
{
    public string subject = "";
    public string message = "";
    public string targetEmail = "";
    public string fromEmail = "";
    public string CallerID = "";
    public string CallerDisplay = "";
    public string SIPCallerID = "";

    public string host = "";
    public string username = "";
    public string password = "";
    public int port = 587;

    /// <summary>
    /// Left null when the user is null or when MailAddress construction fails in the constructor.
    /// </summary>
    public MailAddress fromMailAddress;
    public MailAddress targetMailAddress;

    public User user;

    public MailData()
    {
        // empty constructor
    }

    public MailData(User user, string subject, string message, string targetEmail)
    {
        try
        {
            this.user = user;
            this.subject = subject;
            this.message = message;
            this.targetEmail = targetEmail;

            // An invalid target is only logged; construction continues, and MailAddress parsing
            // below may then throw into the inner catch.
            if (String.IsNullOrWhiteSpace(this.targetEmail) || !IsValidEmail(this.targetEmail))
            {
                Logging.Log("Invalid target email address: " + this.targetEmail, LogType.Error);
            }

            if (user != null)
            {

                host = user.GetMailingData("host");
                username = user.GetMailingData("username");
                password = user.GetMailingData("password");
                fromEmail = user.GetMailingData("from");

                // A missing or malformed sender is replaced by a fixed default address, so a from
                // address exists whenever a user is given.
                if (String.IsNullOrWhiteSpace(fromEmail) || !IsValidEmail(fromEmail))
                {
                    Logging.Log("Invalid \"from\" email address: " + fromEmail, LogType.Error);
                    fromEmail = "info@mailer.example";
                    Logging.Log("Using default \"from\" email address: " + fromEmail, LogType.System);
                }

                try
                {
                    // If the target cannot be parsed, the exception is caught before
                    // fromMailAddress is set, so both addresses stay null.
                    targetMailAddress = new MailAddress(this.targetEmail);
                    fromMailAddress = new MailAddress(fromEmail);
                }
                catch (Exception ex)
                {
                    Logging.Log("Init mail address exception: " + ex.Message, LogType.Error);
                }

                string portText = user.GetMailingData("port");
                // TryParse sets port to 0 on failure, which is why the default is written back
                // explicitly.
                bool isValidPort = int.TryParse(portText, out port);
                if (!isValidPort)
                {
                    port = 587;
                    Logging.Log("Invalid mail client port \"" + portText + "\", using default port \"587\"", LogType.System);
                }

            }
        }
        catch (Exception e)
        {
            Logging.Log("Init MailData exception: " + e.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Fills a blank subject with "Nachricht von" plus CallerDisplay if set, otherwise CallerID.
    /// The result is stored in subject, so later calls return it unchanged.
    /// </summary>
    public string GetMailSubject()
    {
        if (String.IsNullOrWhiteSpace(subject))
        {
            subject = "Nachricht von " + CallerID;
            if (!String.IsNullOrWhiteSpace(CallerDisplay))
            {
                subject = "Nachricht von " + CallerDisplay;
            }
        }
        return subject;
    }

    /// <summary>
    /// Appends a caller-data block only when CallerID or CallerDisplay is set. For example, message
    /// "Hi" with CallerDisplay "123" gives "Hi", a blank line, the heading, then the number line.
    /// </summary>
    public string GetMailMessage()
    {
        string result = message;

        if (!String.IsNullOrWhiteSpace(CallerID) || !String.IsNullOrWhiteSpace(CallerDisplay))
        {
            result += "\n\nAnruferdaten:";
            if (!String.IsNullOrWhiteSpace(CallerDisplay))
            {
                result += "\nAnrufernummer: " + CallerDisplay;
            }
            if (!String.IsNullOrWhiteSpace(CallerID))
            {
                result += "\nAnrufer-ID: " + CallerID;
            }
        }

        return result;
    }

    public bool IsValidEmail(string email)
    {
        var addr = new EmailAddressAttribute();
        return addr.IsValid(email);
    }

}
