/*
 * Sends HTTP requests asynchronously with HttpWebRequest and passes their results to the one
 * delegate given at construction. WebRequestMethod goes straight from a GET to BeginGetResponse.
 * WebRequestStream first opens the request stream; GetRequestStreamCallback then writes the body
 * held in mPostData as UTF-8 and starts the response. Both paths end in callback, which reads the
 * body text, status and headers into an HttpResInfo, or sets NotImplemented with no content on any
 * exception, and then calls the delegate. RequestState carries the HttpWebRequest through
 * AsyncState from one asynchronous step to the next.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Windows;
using System.Collections.Generic;
using System.IO.IsolatedStorage;

namespace WlanDialer.Helpers
{
    public class HttpUtil
    {
        /// <summary>
        /// Receives the HttpResInfo for a finished or failed request. It is invoked from the
        /// asynchronous completion path, not from the thread that started the request.
        /// </summary>
        public delegate void SetHttpResultDelegate(HttpResInfo info);

        private SetHttpResultDelegate mDelegate;
        /// <summary>
        /// Body for the pending WebRequestStream call. It is kept on the instance because
        /// GetRequestStreamCallback reads it later, and a null value means no body is written.
        /// </summary>
        private string mPostData;

        public HttpUtil(SetHttpResultDelegate dl)
        {
            mDelegate = dl;
        }

        /// <summary>
        /// Starts a GET with no body, and callback handles the response. Header entries are applied
        /// after the User-Agent, and an exception while building the request is swallowed, in which
        /// case the delegate is never called.
        /// </summary>
        public void WebRequestMethod(string url, string ua, List<HttpHeader> headers)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Method = "GET";

                request.Headers[HttpRequestHeader.IfModifiedSince] = DateTime.Now.ToString();
                if (ua != null)
                {
                    request.UserAgent = ua;
                }
                //如果指定了header，则进行添加
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers[header.Key] = header.Value;
                    }
                }

                RequestState rqState = new RequestState();
                rqState.request = request;
                request.BeginGetResponse(new AsyncCallback(callback), rqState);
            }
            catch (Exception e)
            {
            }
        }

        private void callback(IAsyncResult result)
        {
            HttpResInfo info = new HttpResInfo();
            try
            {
                RequestState rqState = (RequestState)result.AsyncState;
                HttpWebRequest request = rqState.request;

                // EndGetResponse throws for error HTTP statuses as well as for network failures,
                // so both end in the catch below with NotImplemented instead of the server's
                // status.
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
                Stream s = response.GetResponseStream();
                StreamReader sr = new StreamReader(s);
                // The whole body is read into one string with StreamReader's default UTF-8
                // decoding.
                info.mContent = sr.ReadToEnd();
                LogUtil.WriteMessage("***callback*****" + info.mContent);
                info.status = response.StatusCode;
                info.headers = response.Headers;

                //关闭流
                sr.Close();
                s.Close();
                response.Close();

            }
            catch (Exception e)
            {
                info.mContent = null;
                info.status = HttpStatusCode.NotImplemented;
                LogUtil.WriteMessage("***callback error*****" + e.ToString());
            }
            // Runs after both success and failure, so the receiver must check status before it
            // uses mContent or headers.
            mDelegate(info);
        }

        /// <summary>
        /// Unlike WebRequestMethod, this opens the request stream first; the body is written in
        /// GetRequestStreamCallback before the response is requested.
        /// </summary>
        public void WebRequestStream(string method, string url, string ua, string contentType, string postData, List<HttpHeader> header,NetworkCredential credential)
        {
            try
            {
                LogUtil.WriteMessage("********webrequestStream****url=" + url);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = contentType;
                mPostData = postData;
                if (ua != null)
                {
                    request.UserAgent = ua;
                }
                if ("GET" == method)
                {
                    request.AllowReadStreamBuffering = false;
                }
                else if ("POST" == method)
                {
                    //防止服务器端缓存
                    request.Headers["Pragma"] = "no-cache";
                    request.Headers["Cache-Control"] = "no-cache";
                    // For POST the contentType argument is overwritten here, so it only takes
                    // effect for other methods.
                    request.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
                }
                request.Method = method;
                // Caller headers are set after the no-cache pair, so a caller entry with the same
                // name replaces it.
                if (header != null)
                {
                    foreach (var item in header)
                    {
                        request.Headers[item.Key] = item.Value;
                    }
                }
                if (credential != null)
                {
                    request.Credentials = credential;
                }
                RequestState rqState = new RequestState();
                rqState.request = request;
                request.BeginGetRequestStream(new AsyncCallback(GetRequestStreamCallback), rqState);
            }
            catch (Exception e)
            {
                LogUtil.WriteMessage("***WebRequestStream error*****" + e.ToString());
            }
        }

        private void GetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                RequestState rqState = (RequestState)asynchronousResult.AsyncState;
                HttpWebRequest request = rqState.request;
                if (mPostData != null)
                {
                    Stream wrStream = request.EndGetRequestStream(asynchronousResult);
                    // The body is sent as UTF-8 bytes; for example, "a=1&b=2" becomes 7 bytes.
                    byte[] post = Encoding.UTF8.GetBytes(mPostData);
                    wrStream.Write(post, 0, post.Length);
                    wrStream.Close();
                }

                request.BeginGetResponse(new AsyncCallback(callback), rqState);
            }
            catch (Exception e)
            {
                // No response was started, so the failure is reported here as callback reports it.
                HttpResInfo info = new HttpResInfo();
                info.status = HttpStatusCode.NotImplemented;
                mDelegate(info);
            }
        }
    }
    /// <summary>
    /// Result handed to the delegate. After a failure, status is NotImplemented, mContent is null
    /// and headers stays null.
    /// </summary>
    public class HttpResInfo
    {
        public string mContent;//接收到的内容
        public HttpStatusCode status; //接收到的http状态
        public WebHeaderCollection headers;//接收到的http头信息
    }

    /// <summary>
    /// HTTP 头信息
    /// </summary>
    public class HttpHeader
    {
        public string Key;
        public string Value;

        public HttpHeader(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }

    /// <summary>
    /// Passed as AsyncState so each asynchronous step can recover its HttpWebRequest.
    /// </summary>
    public class RequestState
    {
        public HttpWebRequest request;

        public RequestState()
        {
            request = null;
        }
    }
}
