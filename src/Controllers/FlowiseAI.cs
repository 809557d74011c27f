/*
 * Sends a caller's question to a Flowise prediction endpoint and returns the reply text, keeping a
 * static dialog list that every call adds to. SendRequest posts the question with a session id,
 * reads the "text" field of a successful JSON response, and records both sides in dialog.
 * Non-success statuses, exceptions and a missing "text" field all give an empty string.
 * ClearHistory empties the shared dialog.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SimpleJSON;

/// <summary>Answers from a Flowise chatflow through its prediction API.</summary>
public static class FlowiseAI
{
    public static string apiUrl = "http://localhost:3000/api/v1/prediction/";
    public static List<Message> dialog = new List<Message>();

    public static async Task<string> SendRequest(string question, string sessionId, string targetURL)
    {
        string answer = "";
        try
        {
            // A null or blank targetURL falls back to apiUrl.
            string urlString = string.IsNullOrWhiteSpace(targetURL) ? apiUrl : targetURL;
            // The sessionId goes inside overrideConfig, giving
            // {"question":…,"overrideConfig":{"sessionId":…}}.
            var json = JsonSerializer.Serialize(new { question, overrideConfig = new { sessionId } });
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The user turn is stored before the post, so a failed request leaves it in dialog
            // with no assistant turn after it.
            dialog.Add(new Message("User", question));

            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = await client.PostAsync(urlString, content);
                if (response.IsSuccessStatusCode)
                {
                    var responseJson = JSONNode.Parse(await response.Content.ReadAsStringAsync());
                    if (responseJson != null && responseJson["text"] != null)
                    {
                        answer = responseJson["text"].Value;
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

        Logging.Log("Flowise response: " + answer, LogType.LLM);
        // Empty answers are logged but never added to dialog.
        if (!string.IsNullOrWhiteSpace(answer))
        {
            dialog.Add(new Message("Assistant", answer));
        }
        return answer;
    }

    public static void ClearHistory()
    {
        dialog.Clear();
    }
}
