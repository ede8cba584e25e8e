/*
 * Starts card payments through an external hosted payment page and records their outcome. The v2
 * endpoint serves an instructor by user id and the anonymous v3 endpoint serves a buyer by email.
 * Both build a form of config settings plus request fields, post it with PostDic to LowProfileURL,
 * and return the code and page URL from the reply. The IndicatorUrl each sends carries userId or
 * email back to UpdatePaymentStatus, which checks the deal at IndicatorURL and then either unlocks
 * the instructor via PaymentSucess or marks the km_payment row paid via UpdatePaymentSucess, each
 * sending mail through SendEmail.
 */
using KravMaga.Controllers;
using KravMagaMobile.DAL;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;
namespace KravMaga.Controllers
{
    /// <summary>
    /// Authorize covers every action here except those marked AllowAnonymous, which are v3/payment
    /// and NotifyURL.
    /// </summary>
    [Authorize]
    [RoutePrefix("api")]
    public class PayPalController : ApiController
    {
        [HttpPost]
        [Route("v2/payment")]
        public async Task<IHttpActionResult> PayPalPayment(PaymentDTO payment, int userId)
        {
            if (userId > 0)
            {
                PaymentResponse paymentResponse = new PaymentResponse();

                using (KravMagaEntities ctx = new KravMagaEntities())
                {
                    km_instructors km = ctx.km_instructors.Where(r => r.ID == userId).FirstOrDefault();

                    if (km != null)
                    {
                        // OK_DOWNLOAD equal to 1 is the value PaymentSucess sets. In that case the
                        // gateway is not called and the ALREDYPURCHES string is returned.
                        if (km.OK_DOWNLOAD != 1)
                        {

                            try
                            {
                                // Keys are the form field names PostDic writes into the body; it
                                // URL-encodes the values but not the keys.
                                Dictionary<string, string> Request = new Dictionary<string, string>();

                                //Merchant details

                                string TerminalNumberValue = WebConfigurationManager.AppSettings["TerminalNumber"].ToString();

                                // Each lookup calls ToString on the setting, so a missing key
                                // throws NullReferenceException, which the catch below turns into
                                // BadRequest.
                                string UserNameValue = WebConfigurationManager.AppSettings["APIUserName"].ToString();

                                string APILevelValue = WebConfigurationManager.AppSettings["APILevel"].ToString();

                                string codepageValue = WebConfigurationManager.AppSettings["CodePage"].ToString();

                                string OperationValue = WebConfigurationManager.AppSettings["Operation"].ToString();


                                string notifyUrl = WebConfigurationManager.AppSettings["NotifyURL"].ToString();

                                Request["TerminalNumber"] = TerminalNumberValue;

                                Request["UserName"] = UserNameValue;

                                Request["APILevel"] = APILevelValue;

                                Request["codepage"] = codepageValue;

                                Request["Operation"] = OperationValue;

                                //Money Request
                                Request["Language"] = string.IsNullOrEmpty(payment.Language) ? "en" : payment.Language;

                                // Null or empty request fields fall back to defaults: language en,
                                // coin 1, sum 19 and product Training Videos. So a body that sets
                                // only IsCreateInvoice false bills 19.
                                Request["CoinID"] = string.IsNullOrEmpty(payment.CurrencyCode) ? "1" : payment.CurrencyCode;

                                Request["SumToBill"] = string.IsNullOrEmpty(payment.Amount) ? "19" : payment.Amount;

                                Request["ProductName"] = string.IsNullOrEmpty(payment.ProductName) ? "Training Videos" : payment.ProductName;

                                //URL Details
                                Request["SuccessRedirectUrl"] = "https://secure.cardcom.solutions/DealWasSuccessful.aspx?userId=" + userId.ToString(); //Return URL for successful sale.

                                Request["ErrorRedirectUrl"] = "https://secure.cardcom.solutions/DealWasUnSuccessful.aspx?userId=" + userId.ToString(); //Return URL for unsuccessful sale.

                                // The id appended here returns to UpdatePaymentStatus as its
                                // userId query value; for example, userId 42 gives the NotifyURL
                                // setting followed by ?userId=42.
                                Request["IndicatorUrl"] = notifyUrl + "?userId=" + userId.ToString(); //Return URL that will indicate on the sale result (Server-to-server).

                                //Merchant invoice customization
                                if (payment.IsCreateInvoice)
                                {
                                    // Invoice name and address come from the instructor row, not
                                    // from the request body.
                                    Request["InvoiceHead.CustName"] = km.F_NAME + " " + km.L_NAME;

                                    Request["InvoiceHead.SendByEmail"] = "true";

                                    Request["InvoiceHead.Language"] = string.IsNullOrEmpty(payment.Language) ? "en" : payment.Language;

                                    Request["InvoiceHead.Email"] = km.EMAIL;
                                }
                                var res = await PostDic(Request, WebConfigurationManager.AppSettings["LowProfileURL"]);

                                // The reply is parsed as a query string. A missing key reads as
                                // null, so any reply without ResponseCode=0 fails the check below.
                                var responseParams = new NameValueCollection(HttpUtility.ParseQueryString(res));

                                if (responseParams["ResponseCode"] == "0") //no error code found
                                {
                                    // The reply's LowProfileCode and url are copied into the
                                    // response.
                                    paymentResponse.OrderId = responseParams["LowProfileCode"];
                                    paymentResponse.URL = responseParams["url"];
                                }
                                else
                                {
                                    //error message processing
                                    var errorMessage = responseParams["ResponseCode"] + " " + responseParams["Description"];
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from config, the post or parsing become BadRequest,
                                // with the message and any inner message joined by a space.
                                return BadRequest(ex.Message + " " + ex.InnerException?.Message);
                            }
                            return Ok(paymentResponse);
                        }
                        else
                        {
                            return Ok("ALREDYPURCHES");
                        }
                    }
                    else
                    {
                        return BadRequest("User not found");
                    }
                }

            }
            else
            {
                return Unauthorized();
            }
        }

        /// <summary>
        /// Anonymous variant keyed by email instead of user id. It does no instructor lookup or
        /// OK_DOWNLOAD check, invoice data comes from the request, and on success the order is
        /// recorded through SavePaymentDetails.
        /// </summary>
        [HttpPost]
        [Route("v3/payment")]
        [AllowAnonymous]
        public async Task<IHttpActionResult> PayPalPayment(PaymentDTO payment)
        {
            PaymentResponse paymentResponse = new PaymentResponse();
            try
            {
                Dictionary<string, string> Request = new Dictionary<string, string>();

                //Merchant details

                string TerminalNumberValue = WebConfigurationManager.AppSettings["TerminalNumber"].ToString();

                string UserNameValue = WebConfigurationManager.AppSettings["APIUserName"].ToString();

                string APILevelValue = WebConfigurationManager.AppSettings["APILevel"].ToString();

                string codepageValue = WebConfigurationManager.AppSettings["CodePage"].ToString();

                string OperationValue = WebConfigurationManager.AppSettings["Operation"].ToString();


                string notifyUrl = WebConfigurationManager.AppSettings["NotifyURL"].ToString();

                Request["TerminalNumber"] = TerminalNumberValue;

                Request["UserName"] = UserNameValue;

                Request["APILevel"] = APILevelValue;

                Request["codepage"] = codepageValue;

                Request["Operation"] = OperationValue;

                //Money Request
                Request["Language"] = string.IsNullOrEmpty(payment.Language) ? "en" : payment.Language;

                // Defaults match v2 except the coin, which falls back to 978 here.
                Request["CoinID"] = string.IsNullOrEmpty(payment.CurrencyCode) ? "978" : payment.CurrencyCode;

                Request["SumToBill"] = string.IsNullOrEmpty(payment.Amount) ? "19" : payment.Amount;

                Request["ProductName"] = string.IsNullOrEmpty(payment.ProductName) ? "Training Videos" : payment.ProductName;

                //URL Details
                Request["SuccessRedirectUrl"] = "https://secure.cardcom.solutions/DealWasSuccessful.aspx?email=" + payment.Email; //Return URL for successful sale.

                Request["ErrorRedirectUrl"] = "https://secure.cardcom.solutions/DealWasUnSuccessful.aspx?email=" + payment.Email; //Return URL for unsuccessful sale.

                // The email appended here returns to UpdatePaymentStatus as its email query value,
                // which routes the callback to UpdatePaymentSucess.
                Request["IndicatorUrl"] = notifyUrl + "?email=" + payment.Email; //Return URL that will indicate on the sale result (Server-to-server).



                //Merchant invoice customization
                if (payment.IsCreateInvoice)
                {
                    // The customer name is the email text before the first '@', or the whole
                    // string if it has none. A null Email throws and ends in BadRequest.
                    Request["InvoiceHead.CustName"] = payment.Email.Split('@')[0];

                    Request["InvoiceHead.SendByEmail"] = "true";

                    Request["InvoiceHead.Language"] = string.IsNullOrEmpty(payment.Language) ? "en" : payment.Language;

                    Request["InvoiceHead.Email"] = payment.Email;
                }
                var res = await PostDic(Request, WebConfigurationManager.AppSettings["LowProfileURL"]);

                var responseParams = new NameValueCollection(HttpUtility.ParseQueryString(res));

                if (responseParams["ResponseCode"] == "0") //no error code found
                {
                    paymentResponse.OrderId = responseParams["LowProfileCode"];
                    paymentResponse.URL = responseParams["url"];
                    // LowProfileCode becomes the order id passed to SavePaymentDetails;
                    // UpdatePaymentSucess later looks the row up by email together with the
                    // callback's lowprofilecode.
                    SavePaymentDetails(payment, paymentResponse.OrderId);
                }
                else
                {
                    //error message processing
                    var errorMessage = responseParams["ResponseCode"] + " " + responseParams["Description"];

                    // A non-zero or missing ResponseCode returns BadRequest with the code and
                    // Description joined by a space.
                    return BadRequest(errorMessage);
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message + " " + ex.InnerException?.Message);
            }
            return Ok(paymentResponse);
        }

        /// <summary>
        /// Server-to-server callback named in IndicatorUrl. Besides the terminal number,
        /// lowprofilecode and Operation, its query holds the email or userId that the payment
        /// endpoint appended.
        /// </summary>
        [HttpGet]
        [Route("NotifyURL")]
        [AllowAnonymous]
        public async void UpdatePaymentStatus([FromUri] string terminalnumber, [FromUri] string lowprofilecode, [FromUri] string Operation, [FromUri] string email = null, [FromUri] int userId = 0)
        {
            try
            {
                // Work happens only with a lowprofilecode and either a non-empty email or a
                // positive userId; when both are present, the email branch runs.
                if (!string.IsNullOrEmpty(lowprofilecode) && (!string.IsNullOrEmpty(email) || userId > 0))
                {
                    // SecurityProtocol is process-wide, and OR-ing adds TLS 1.1 and 1.2 without
                    // dropping protocols already enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    HttpClient httpClient = new HttpClient();


                    var user = WebConfigurationManager.AppSettings["APIUserName"].ToString();

                    // Get the transaction information.
                    string GetURL = string.Format(WebConfigurationManager.AppSettings["IndicatorURL"] + "?terminalnumber={0}&username={1}&lowprofilecode={2}", terminalnumber, user, lowprofilecode);

                    var responseResult = await httpClient.GetAsync(GetURL);

                    var s = await responseResult.Content.ReadAsStringAsync();

                    var responseParams = new NameValueCollection(HttpUtility.ParseQueryString(s));

                    // OperationResponse 0 is the only value treated as success; any other value,
                    // or a missing key, changes nothing.
                    if (responseParams["OperationResponse"] == "0")
                    {
                        if (!string.IsNullOrEmpty(email))
                        {
                            // Email callbacks come from v3 and mark the km_payment row; userId
                            // callbacks come from v2 and unlock the instructor.
                            UpdatePaymentSucess(email, lowprofilecode);
                        }
                        else
                        {
                            PaymentSucess(userId);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        #region "Private Methods"

        /// <summary>
        /// Sets OK_DOWNLOAD to 1, the value that makes v2/payment answer ALREDYPURCHES afterwards,
        /// then mails the instructor's EMAIL address.
        /// </summary>
        public void PaymentSucess(int userId)
        {
            try
            {
                if (userId > 0)
                {
                    using (KravMagaEntities ctx = new KravMagaEntities())
                    {
                        km_instructors km = ctx.km_instructors.Where(r => r.ID == userId).FirstOrDefault();

                        km.OK_DOWNLOAD = 1;

                        ctx.SaveChanges();

                        string emailMes = "Hello " + km.F_NAME + ", \r\n\r\nYour payment requesed successfully completed.";

                        //Send an email

                        SendEmail("Payment Success", emailMes, km.EMAIL);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Upserts one km_payment row per email. A new row gets the order id, amount, names,
        /// currency EUR, status 0 and the current UTC date; an existing row only has its date reset
        /// to UTC now and its status set back to 0. Returns true when SaveChanges reports at least
        /// one written row.
        /// </summary>
        public bool SavePaymentDetails(PaymentDTO paymentDTO, string orderId)
        {
            bool status = false;
            using (KravMagaEntities ctx = new KravMagaEntities())
            {
                var payment = ctx.km_payment.Where(r => r.email.Equals(paymentDTO.Email)).FirstOrDefault();

                if (payment == null)
                {
                    payment = new km_payment();
                    payment.amount = paymentDTO.Amount;
                    payment.currency = "EUR";
                    payment.email = paymentDTO.Email;
                    payment.firstname = paymentDTO.FirstName;
                    payment.lastname = paymentDTO.LastName;
                    payment.orderid = orderId;
                    payment.paymentstatus = 0;
                    payment.paymentdate = DateTime.UtcNow;

                    ctx.km_payment.Add(payment);
                    var saveRes = ctx.SaveChanges();
                    status = saveRes > 0 ? true : false;

                }
                else
                {
                    payment.paymentdate = DateTime.UtcNow;
                    payment.paymentstatus = 0;
                    var saveRes = ctx.SaveChanges();
                    status = saveRes > 0 ? true : false;
                }

            }

            return status;
        }


        /// <summary>
        /// Marks the km_payment row matching both email and order id as paid (status 1). Once the
        /// save writes a row, it mails the buyer and then the address in the To2 setting with the
        /// buyer's details.
        /// </summary>
        public void UpdatePaymentSucess(string email, string orderid)
        {
            try
            {
                if (!string.IsNullOrEmpty(email))
                {

                    using (KravMagaEntities ctx = new KravMagaEntities())
                    {
                        var payment = ctx.km_payment.Where(r => r.email.Equals(email) && r.orderid.Equals(orderid)).FirstOrDefault();

                        payment.paymentdate = DateTime.UtcNow;

                        payment.paymentstatus = 1;

                        var saveRes = ctx.SaveChanges();


                        if (saveRes > 0)
                        {
                            //Send an email

                            string emailMes = "Hello " + payment.firstname + ", \r\n\r\nYour payment requesed successfully completed.";

                            SendEmail("Payment Success", emailMes, email);


                            // Plain text body built from the stored row; for example, a default v3
                            // order shows Amount 19 and Currency EUR.
                            emailMes = "Hello Admin,\r\n\r\n" +
                            " Please create account for new user.\r\n\r\n Here are the Details\r\n\r\n" +
                            " Firstname: " + payment.firstname + "\n" +
                            " Lastname: " + payment.lastname + "\n" +
                            " Email: " + email + "\n" +
                            " Payment Status: Completed\n" +
                            " Amount: " + payment.amount + "\n" +
                            " Currency: " + payment.currency + "\n" +
                            " Thanks\n" +
                            " Kravmaga";


                            // The admin notice goes to the address in the To2 setting.
                            string adminEmail = WebConfigurationManager.AppSettings["To2"].ToString();

                            SendEmail("New User Reuest", emailMes, adminEmail);

                        }
                    }
                }



            }

            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends one message flagged as HTML through the configured SMTP host with explicit
        /// credentials. Besides toemail, the To2 setting is always added as a second recipient.
        /// </summary>
        private static void SendEmail(string subject, string emailtext, string toemail)
        {
            //settings for Email
            var username = WebConfigurationManager.AppSettings["SMTP_UserName"].ToString();
            var pd = WebConfigurationManager.AppSettings["SMTP_Password"].ToString();
            var fromEmail = WebConfigurationManager.AppSettings["FromEmail"].ToString();
            var emailHost = WebConfigurationManager.AppSettings["EmailHost"].ToString();
            // Convert.ToInt32 and Convert.ToBoolean read a missing setting as 0 and false, whereas
            // the ToString lookups above throw on a missing key.
            int port = Convert.ToInt32(WebConfigurationManager.AppSettings["Port"]);
            var enableSSL = Convert.ToBoolean(WebConfigurationManager.AppSettings["EnableSSL"]);
            var toEmail = WebConfigurationManager.AppSettings["To2"].ToString();
            var smtp = new SmtpClient();
            {
                smtp.Port = port;
                smtp.Host = emailHost; //do not hard code
                smtp.EnableSsl = enableSSL;
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtp.UseDefaultCredentials = false;
                smtp.Credentials = new NetworkCredential(username, pd);
            }
            MailAddress objfrom = new MailAddress(fromEmail);
            MailAddress objto = new MailAddress(toemail);
            MailAddress objto2 = new MailAddress(toEmail);
            MailMessage mail = new MailMessage(objfrom, objto);
            mail.To.Add(objto2);
            mail.Subject = (subject);
            mail.IsBodyHtml = true;
            mail.Body = (emailtext);
            smtp.Send(mail);
        }

        /// <summary>
        /// Serializes the dictionary as key=value pairs joined by '&amp;', posts the string and
        /// returns the raw reply body. For example, Language en and SumToBill 19 become
        /// Language=en&amp;SumToBill=19.
        /// </summary>
        private static async Task<string> PostDic(Dictionary<string, string> dic, string PostRequestToURL)
        {
            var httpClient = new HttpClient();

            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // At least one pair is required, because the trailing-'&' removal below uses Length -
            // 1, which is -1 for an empty dictionary and throws.
            var sb = new StringBuilder(1024);

            //create the request and add te form items
            foreach (KeyValuePair<string, string> pair in dic)
            {
                sb.AppendFormat("{0}={1}&", pair.Key, HttpUtility.UrlEncode(pair.Value, Encoding.UTF8));
            }

            //remove the trailing "&"
            sb.Remove(sb.Length - 1, 1);

            var httpContent = new StringContent(sb.ToString());

            var responseResult = await httpClient.PostAsync(PostRequestToURL, httpContent);

            var responseString = await responseResult.Content.ReadAsStringAsync();

            return responseString;
        }

        /// <summary>
        /// Issues a GET to GetRequestToURL and returns the reply body as a string; like PostDic, it
        /// needs a non-empty dictionary for the '&amp;' removal.
        /// </summary>
        private static async Task<string> GetDic(Dictionary<string, string> dic, string GetRequestToURL)
        {
            var httpClient = new HttpClient();
            // Set the Tls version to Tls1.1 AND Tls1.2 (NEEDED) tls 1.0 not supported (did not work LOL)
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var sb = new StringBuilder(1024);

            //create the request and add te form items
            foreach (KeyValuePair<string, string> pair in dic)
            {
                sb.AppendFormat("{0}={1}&", pair.Key, HttpUtility.UrlEncode(pair.Value, Encoding.UTF8));
            }

            //remove the trailing "&"
            sb.Remove(sb.Length - 1, 1);

            var httpContent = new StringContent(sb.ToString());

            var responseResult = await httpClient.GetAsync(GetRequestToURL);

            var responseString = await responseResult.Content.ReadAsStringAsync();

            return responseString;
        }
        #endregion

        /// <summary>
        /// Request body of both payment endpoints. Amount is sent as SumToBill as given and stored
        /// as the km_payment amount, while FirstName and LastName are used only by
        /// SavePaymentDetails.
        /// </summary>
        public class PaymentDTO
        {
            public string Language { get; set; }
            public string CurrencyCode { get; set; }
            public string ProductName { get; set; }
            public bool IsCreateInvoice { get; set; }
            public string Amount { get; set; }
            public string Email { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
        }

        /// <summary>
        /// Reply of the payment endpoints: OrderId holds the gateway's LowProfileCode and URL holds
        /// its url field. Under camel-case JSON they serialize as orderId and url.
        /// </summary>
        public class PaymentResponse
        {
            public string OrderId { get; set; }
            public string URL { get; set; }
        }
    }
}
