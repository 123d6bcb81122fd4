/*
 * A client for an HTTP messaging service that scopes every call to one tenant by placing the
 * instance id in the URL path and sending the token and trimmed id as x-api-key and x-client-name
 * headers. Each method builds its own HttpClient, so calls share no connection state, only the
 * fields on this object. Connect starts a session and polls its status, filling qr,
 * ConnectionStatus and ConnectionStatusDesc, while Check reads the same status once. SendMessage,
 * SendFile and Logout report success from an "ok" field in the reply, and Validate_Key fills
 * ClientID.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WhatsApp
{
    public class Baileys
    {
        private string _instanceId;
        private string _apiUrl;
        private string _token;
        public string ClientID { get; set; }
        /// <summary>
        /// Latest QR text seen by Connect, with "QR:" removed; Connect clears it to empty before it
        /// starts polling.
        /// </summary>
        public string qr = "";
        /// <summary>
        /// Set to true only inside Connect when a poll returns READY; the next Connect resets it to
        /// false first.
        /// </summary>
        public bool ConnectionStatus { get; set; } = false;
        public string ConnectionStatusDesc { get; set; } = "";
        
        
        public Baileys(string apiUrl,string InsID,string secToken)
        {
            _apiUrl = apiUrl;
            _instanceId = InsID;
            _token = secToken;
            
            
        }

        /// <summary>
        /// Posts a session start, then polls the status endpoint about every two seconds (one delay
        /// before and one after each poll). It stops on READY or DISCONNECTED and keeps polling on
        /// any other status. It returns the last QR string seen, so a session that showed a QR and
        /// then became READY still returns that QR; a session that never showed one returns empty.
        /// HTTP and JSON errors are not caught here and reach the caller.
        /// </summary>
        public async Task<string> Connect()
        {
            string status="";
            ConnectionStatus = false;
            ConnectionStatusDesc = "";
            qr = "";
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("x-api-key", _token);
                client.DefaultRequestHeaders.Add("x-client-name", _instanceId.Trim());
                
                // The start reply is not read; the polled status alone decides the outcome.
                await client.PostAsync($"{_apiUrl}/tenants/{_instanceId}/session/start", null);
                // انتظر حتى تصبح الحالة READY
                do
                {
                    await Task.Delay(1000); // تأخير قصير

                    // جلب الحالة
                    string statusResp = await client.GetStringAsync($"{_apiUrl}/tenants/{_instanceId}/session/status");
                    JObject jsonStatus = JObject.Parse(statusResp);
                    status = jsonStatus["status"].ToString();
                    ConnectionStatusDesc = status;
                    if (status == "READY") ConnectionStatus = true;

                    if (status == "QR")
                    {
                        // جلب QR
                        string qrResp = await client.GetStringAsync($"{_apiUrl}/tenants/{_instanceId}/session/qr");
                        JObject jsonQR = JObject.Parse(qrResp);
                        qr = jsonQR["qr"].ToString();

                        // Replace drops every "QR:" in the string, not only the prefix, e.g.
                        // "QR:abc" becomes "abc".
                        if(qr.StartsWith("QR:")) qr = qr.Replace("QR:", "");
                    }
                    else if (status=="DISCONNECTED")
                    {
                        // Leaves ConnectionStatus false and ConnectionStatusDesc set to
                        // "DISCONNECTED", so callers can tell this exit apart from READY.
                        break;
                    }

                    await Task.Delay(1000);

                } while (status != "READY");

                
            }
            return qr;
        }
        


        /// <summary>
        /// Posts a JSON body of the form {"to": Mobile, "text": Msg}; the number is sent exactly as
        /// given, without passing through NormalizePhone.
        /// </summary>
        public async Task<bool> SendMessage(string Mobile,string Msg)
        {
            bool SentStatus=false;
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("x-api-key", _token);
                client.DefaultRequestHeaders.Add("x-client-name",_instanceId.Trim());// عند الحاجة لتحديد client
                
                string msgUrl = $"{_apiUrl}/tenants/" + _instanceId + "/messages";
                var msgBody = new
                {
                    to = Mobile,
                    text = Msg
                };
                string msgJson = JsonConvert.SerializeObject(msgBody);
                var msgContent = new StringContent(msgJson, Encoding.UTF8, "application/json");
                HttpResponseMessage msgResponse;
                try
                {
                msgResponse = await client.PostAsync(msgUrl, msgContent);
                string msgResult = await msgResponse.Content.ReadAsStringAsync();
                JObject _Result = JObject.Parse(msgResult);
                        // True only when the reply has an "ok" field that converts to true. A
                        // missing field gives false, and a failed request or a body that is not
                        // JSON is caught and also gives false.
                        SentStatus = _Result["ok"] != null ? Convert.ToBoolean(_Result["ok"]) : false;
                }
                catch (Exception err)
                {
                }
                
            }
            return SentStatus;
        }
        
        /// <summary>
        /// Keeps only digit characters, e.g. "+1 (555) 010-0199" becomes "15550100199"; null, empty
        /// or whitespace input gives "".
        /// </summary>
        private string NormalizePhone(string mobile)
        {
            if (string.IsNullOrWhiteSpace(mobile)) return "";

            // يحذف أي شيء غير أرقام (+ - مسافات ...)
            string normalized = new string(mobile.Where(char.IsDigit).ToArray());

            return normalized;
        }

        /// <summary>
        /// Reads the whole file into memory and uploads it as multipart form fields "file", "to"
        /// and "caption". The part is always labelled application/pdf and named file.pdf, whatever
        /// the file really is. A missing file, network error or non-JSON reply is caught and
        /// returns false.
        /// </summary>
        public async Task<bool> SendFile(String Mobile,String Path,String Caption)
        {
            bool SentStatus = false;
            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("x-api-key", _token);
                    client.DefaultRequestHeaders.Add("x-client-name",_instanceId.Trim());// عند الحاجة لتحديد client
                using (var form = new MultipartFormDataContent())
                {
                    var fileContent = new ByteArrayContent(File.ReadAllBytes(Path));
                    fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/pdf");
                    form.Add(fileContent, "file", "file.pdf");
                    form.Add(new StringContent(Mobile), "to");
                    form.Add(new StringContent(Caption), "caption");

                    string url = $"{_apiUrl}/tenants/{_instanceId}/media";
                    HttpResponseMessage response = await client.PostAsync(url, form);
                        string result = await response.Content.ReadAsStringAsync();
                        JObject _Result = JObject.Parse(result);
                        SentStatus = _Result["ok"] != null ? Convert.ToBoolean(_Result["ok"]) : false;
                    }

                }
            }
            catch (Exception err)
            {
                
            }
            return SentStatus;
        }

        /// <summary>
        /// Maps one status read to Code 1 (READY), 2 (QR) or 0 (anything else), with a matching
        /// Arabic message. On any exception Code stays 0 and Msg stays empty, which is how a failed
        /// request differs from a session that is simply not ready.
        /// </summary>
        public async Task<JObject> Check()
        {
            string _Msg = "";
            int Code = 0;
            try
            {
                using (var client = new HttpClient())
                {
                    // إضافة API Key في Header
                    client.DefaultRequestHeaders.Add("x-api-key", _token);
                    client.DefaultRequestHeaders.Add("x-client-name",_instanceId.Trim());// عند الحاجة لتحديد client

                    string statusUrl = $"{_apiUrl}/tenants/{_instanceId}/session/status";

                    string response = await client.GetStringAsync(statusUrl);
                    JObject json = JObject.Parse(response);
                    string status = json["status"].ToString();
                   
                    if (status == "READY")
                    {
                        _Msg="✅ السيرفر جاهز لإرسال الرسائل والملفات";
                        Code=1;
                    }
                    else if (status == "QR")
                    {
                        _Msg="📱 السيرفر ينتظر مسح QR من واتساب";
                        Code = 2;
                    }
                    else
                    {
                        _Msg="⚠️ الجلسة غير جاهزة، يجب بدء الجلسة أو إعادة الاتصال";
                        Code = 0;
                    }
                }
            }
            catch (Exception e)
            {
            }

            return new JObject() { ["Code"] = Code, ["Msg"] = _Msg};

        }
        
        
        /// <summary>
        /// Posts to the tenant logout endpoint and returns the reply's "ok" flag. Any failure,
        /// including a non-JSON body, gives false.
        /// </summary>
        public async Task<bool> Logout()
        {
            bool Status=false;
            try
            {
                using (var client = new HttpClient())
                {
                    // إضافة API Key في Header
                    client.DefaultRequestHeaders.Add("x-api-key", _token);
                    client.DefaultRequestHeaders.Add("x-client-name",_instanceId.Trim());// عند الحاجة لتحديد client

                    string logoutUrl = $"{_apiUrl}/tenants/{_instanceId}/logout";

                    HttpResponseMessage response = await client.PostAsync(logoutUrl, null);
                    string result = await response.Content.ReadAsStringAsync();
                    JObject _Result = JObject.Parse(result);
                    Status = _Result["ok"] != null ? Convert.ToBoolean(_Result["ok"]) : false;
                }
            }
            catch (Exception e)
            {
               
            }
            return Status;
        }

        /// <summary>
        /// Calls {apiUrl}/test, which sits outside the tenant path, and returns a readable message
        /// rather than a flag. On a success status it stores the reply's "Client" field in
        /// ClientID. If that field is missing, the error is caught and returned as an "Exception:"
        /// message, and ClientID keeps its old value.
        /// </summary>
        public async Task<string> Validate_Key()
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("x-api-key", _token);
                client.DefaultRequestHeaders.Add("x-client-name",_instanceId.Trim());// عند الحاجة لتحديد client

                string _Msg="";
                try
                {
                    HttpResponseMessage response = await client.GetAsync($"{_apiUrl}/test");

                    if (response.IsSuccessStatusCode)
                    {
                        var content =  await response.Content.ReadAsStringAsync();
                        JObject json = JObject.Parse(content);
                        ClientID = json["Client"].ToString();
                        _Msg="✅ Response:";    
                    }
                    else
                    {
                        // Example: a 401 reply gives "❌ Error: 401 - Unauthorized" when the server
                        // sends the standard reason phrase.
                        _Msg="❌ Error: " + (int)response.StatusCode + " - " + response.ReasonPhrase;    
                    }
                }
                catch (Exception ex)
                {
                    _Msg="❌ Exception: " + ex.Message;    
                }

                return _Msg;
            }
        }

    }
}
