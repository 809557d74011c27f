/*
 * Sends chat questions to an HTTP chat endpoint and keeps a running transcript in memory.
 * SendRequest chooses the endpoint URL, posts the question as JSON, reads the "message" field of
 * the reply and appends question and answer to the dialog list. GetHistory renders that list as a
 * JSON array of role/content objects, and ClearHistory empties it. All state is static, so every
 * caller and every session id shares one URL and one transcript.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using SimpleJSON;
using System.Threading.Tasks;
using System.Text;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;



// Request structure for API
public class N8nSimpleRequest
{
    /// <summary>
    /// These are public fields rather than properties, which is why SendRequest passes
    /// IncludeFields when serializing.
    /// </summary>
    public string sessionId;
    public string action = "sendMessage";
    public string chatInput;
}

public static class N8NController
{
    /// <summary>
    /// Overwritten on every SendRequest call, either with targetURL or with the "n8nURL"
    /// preference, which falls back to the current value.
    /// </summary>
    public static string apiUrl = "http://localhost:3000/api/v1/prediction/";
    public static string uuid = "";
    /// <summary>
    /// Grows with each question and each non-empty answer until ClearHistory is called.
    /// </summary>
    public static List<Message> dialog = new List<Message>();


    /// <summary>
    /// Returns the reply text, or "" when the request fails, the status is not successful or the
    /// reply has no "message" field; errors are logged, not thrown.
    /// </summary>
    public static async Task<string> SendRequest(string question, string sessionId, string targetURL)
    {

        string answer = "";
        try
        {

            if (string.IsNullOrWhiteSpace(targetURL))
            {
                apiUrl = Tools.GetPrefs("n8nURL", apiUrl);
            }
            else
            {
                apiUrl = targetURL;
            }

            var data = new N8nSimpleRequest
            {
                sessionId = sessionId,
                action = "sendMessage",
                chatInput = question
            };

            // Without IncludeFields, System.Text.Json skips fields and the body would be an empty
            // object.
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { IncludeFields = true });
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The question is recorded before sending, so a failed request leaves a user entry
            // with no assistant reply after it.
            dialog.Add(new Message("User", question));

            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = await client.PostAsync(apiUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    string responseText = await response.Content.ReadAsStringAsync();
                    var responseJson = JSONNode.Parse(responseText);
                    if (responseJson != null && responseJson["message"] != null)
                    {
                        answer = responseJson["message"].Value;
                    }
                }
                else
                {
                    Logging.Log("Error: " + response.StatusCode, LogType.Error);
                }
            }
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }

        Logging.Log("--------------- Response ---------------", LogType.LLM);
        Logging.Log(answer, LogType.LLM);
        Logging.Log("----------------------------------------", LogType.LLM);

        // Empty answers are not recorded in the dialog.
        if (!string.IsNullOrWhiteSpace(answer))
        {
            dialog.Add(new Message("Assistant", answer));
        }

        return answer;
    }


    /// <summary>
    /// Maps System and Assistant entries to "apiMessage" and User entries to "userMessage". An
    /// entry with any other role gets only a content property.
    /// </summary>
    public static string GetHistory()
    {
        var history = JSONNode.Parse("[]");

        for (int i = 0; i < dialog.Count; i++)
        {
            var jDialogEntry = JSONNode.Parse("{}");

            if (dialog[i].Role == "System")
            {
                jDialogEntry["role"] = "apiMessage";
            }
            else if (dialog[i].Role == "User")
            {
                jDialogEntry["role"] = "userMessage";
            }
            else if (dialog[i].Role == "Assistant")
            {
                jDialogEntry["role"] = "apiMessage";
            }
            jDialogEntry["content"] = dialog[i].Content;

            history.Add(jDialogEntry);
        }

        return history.ToString();
    }


    public static void ClearHistory()
    {
        dialog.Clear();
    }

}
