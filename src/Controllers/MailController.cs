/*
 * Sends notification emails over SMTP for a user and looks up recipient addresses in that user's
 * configuration. GetTargetEmail maps a number to an address from the config's mailing list.
 * SendEmail takes a prepared MailData, asks GenerateMailSubjectAsync for a subject when none is
 * set and the switch allows it, then delivers the message. HasValidMailData reports whether host,
 * username and password are all present. The only instance state is the generateEmailSubject
 * switch.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using SimpleJSON;
using System.Threading.Tasks;
using System.Text;
using System.Net.Http;
using System.Text.Json;


public class MailController
{

    /// <summary>
    /// When true, SendEmail requests a generated subject whenever the MailData subject is blank and
    /// a user is attached.
    /// </summary>
    public bool generateEmailSubject = true;

    /// <summary>
    /// Returns the email of the first mailingList entry whose number equals the given string, or an
    /// empty string when the config section is missing or nothing matches.
    /// </summary>
    public string GetTargetEmail(User user, string number)
    {
        if (user.config["mailing"] == null || user.config["mailing"]["mailingList"] == null)
        {
            return "";
        }

        string targetEmail = "";
        for (int i = 0; i < user.config["mailing"]["mailingList"].Count; i++)
        {
            // Entries lacking either a number or an email are skipped rather than ending the
            // search.
            if (user.config["mailing"]["mailingList"][i]["number"] == null || user.config["mailing"]["mailingList"][i]["email"] == null)
            {
                continue;
            }

            // Plain string equality, so "0123" and "123" do not match.
            if (user.config["mailing"]["mailingList"][i]["number"].Value == number)
            {
                targetEmail = user.config["mailing"]["mailingList"][i]["email"].Value;
                break;
            }
        }

        return targetEmail;
    }



    public async Task<bool> SendEmail(MailData mailData)
    {
        // The validation callback is a process-wide static setting, so the current one is saved
        // here and restored in the finally block however the send ends.
        RemoteCertificateValidationCallback certificateValidation = ServicePointManager.ServerCertificateValidationCallback;
        try
        {
            Logging.Log("Sending email to " + mailData.targetEmail + ", Message: " + mailData.message, LogType.System);

            // Failure here returns false before any message or SMTP connection is built; the
            // finally block still runs.
            if (!IsValidEmail(mailData.targetEmail))
            {
                Logging.Log("Invalid targetEmail address, aborting ...", LogType.System);
                return false;
            }

            using MailMessage email = new MailMessage(mailData.fromMailAddress, mailData.targetMailAddress);

            // Optional: LLM-generierter Betreff, falls aktiviert und kein Betreff gesetzt
            string effectiveSubject = mailData.subject;

            if (generateEmailSubject && string.IsNullOrWhiteSpace(effectiveSubject) && mailData.user != null)
            {
                effectiveSubject = await GenerateMailSubjectAsync(mailData.message, mailData.user);
            }

            // Fallback order is explicit subject, then generated subject, then MailData's
            // caller-based default. GenerateMailSubjectAsync returns "" on any failure, so a
            // failed request lands on the default.
            email.Subject = string.IsNullOrWhiteSpace(effectiveSubject) ? mailData.GetMailSubject() : effectiveSubject;
            // GetMailMessage appends the caller details to the stored message text.
            email.Body = mailData.GetMailMessage();

            bool mailCertValidation = mailData.user.UseMailCertificateValidation();
            if (!mailCertValidation)
            {
                Logging.Log("ServerCertificateValidation disabled", LogType.System);
                // Replaces the global callback with one that accepts every server certificate.
                // Other connections in the process see it too until the finally block restores the
                // saved callback.
                ServicePointManager.ServerCertificateValidationCallback =
                    delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        return true;
                    };
            }

            using SmtpClient smtpClient = new SmtpClient();
            smtpClient.Host = mailData.host;
            smtpClient.Port = mailData.port;
            smtpClient.Credentials = new NetworkCredential(mailData.username, mailData.password);
            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            smtpClient.EnableSsl = true;
            // Timeout is in milliseconds, so the synchronous Send gives up after 15 seconds.
            smtpClient.Timeout = 15000;
            smtpClient.Send(email);

            return true;
        }
        catch (Exception e)
        {
            // Exceptions from address handling, subject lookup or SMTP delivery are logged and
            // turned into a false result.
            Logging.Log("SendEmail exception: " + e.Message, LogType.Error);
        }
        finally
        {
            ServicePointManager.ServerCertificateValidationCallback = certificateValidation;
        }

        return false;
    }

    public bool IsValidEmail(string email)
    {
        var addr = new EmailAddressAttribute();
        return addr.IsValid(email);
    }



    /// <summary>
    /// Only checks presence; port and from address are not checked, since MailData supplies
    /// defaults for them.
    /// </summary>
    public bool HasValidMailData(User user)
    {
        string host = user.GetMailingData("host");
        string username = user.GetMailingData("username");
        string password = user.GetMailingData("password");

        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return false;
        }

        return true;
    }


    /// <summary>
    /// Asks an OpenAI-style chat completions endpoint for a short subject line. It returns "" on
    /// any error, including a non-success status, so callers treat a blank result as no subject.
    /// </summary>
    public async Task<string> GenerateMailSubjectAsync(string message, User user)
    {
        Logging.Log("GenerateMailSubjectAsync ...", LogType.System);
        try
        {
            // Milliseconds counted from the DateTime epoch; only the difference with stopTime is
            // used, for the duration log.
            long startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

            // The system prompt limits the answer to a subject of at most ten words, and
            // max_tokens 30 caps the response length further.
            var requestBody = new
            {
                model = Config.GetChatModel(user),
                messages = new[]{new { role = "system", content = "Du bist ein Assistent, der aus längeren Nachrichten prägnante Betreffzeilen generiert. Antworte nur mit dem Betreff, maximal 10 Wörter."  }, new { role = "user", content = "Generiere einen kurzen Betreff für diese Nachricht: " + message }},
                max_tokens = 30,
                temperature = 0.7
            };
            string json = JsonSerializer.Serialize(requestBody);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            using HttpClient httpClient = new HttpClient();
            string apiKey = user.getConfigValue("OpenAI-ApiKey");
            // The key is read from the user's config on each call, and a new HttpClient is created
            // and disposed for each request.
            httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
            var response = await httpClient.PostAsync(Config.GetOpenAIURL() + "/v1/chat/completions", content);
            response.EnsureSuccessStatusCode();
            string responseString = await response.Content.ReadAsStringAsync();
            var doc = JsonSerializer.Deserialize<JsonElement>(responseString);
            long stopTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            Logging.Log("Generate email subject duration: " + (stopTime - startTime) + "ms", LogType.System);

            // Takes the content of the first choice. A missing property or an empty choices array
            // throws and ends in the catch, which returns "".
            string subject = doc.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()?.Trim() ?? "";
            // Caps the subject at 60 characters: a 75-character reply becomes its first 57
            // characters plus "...", exactly 60.
            if (subject.Length > 60)
            {
                subject = subject.Substring(0, 57) + "...";
            }
            Logging.Log("Email subject: " + subject, LogType.System);
            return subject;
        }
        catch (Exception ex)
        {
            Logging.Log("Could not generate email subject: " + ex.Message);
        }
        return "";
    }

}
