namespace Tallatix.Kodo.Core.Services.Remote
{
  using Tallatix.Kodo.Core.Infrastructure.Extensions;
  using Tallatix.Kodo.Core.Infrastructure.Helpers;
  using Tallatix.Kodo.Core.Infrastructure.Rest;
  using Tallatix.Kodo.Core.Infrastructure.Streams;
  using Tallatix.Kodo.Core.Services.Dto;
  using Tallatix.Kodo.Core.Services.Enums;
  using Tallatix.Kodo.Core.Services.Remote.Handlers;
  using Tallatix.Kodo.Core.Services.Remote.Reguests;
  using Tallatix.Kodo.Core.Services.Remote.Requests;
  using Tallatix.Kodo.Core.Services.Remote.Responses;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  using System.Net.Http;
  using System.Threading;
  using System.Threading.Tasks;
  using Newtonsoft.Json;
  using Serilog;

  /// <summary>
  /// The HTTP clients belong to each instance, but the login state and cookies are static, so all
  /// instances in the process share one session and one re-login schedule.
  /// </summary>
  public class KodoHttpRestClient : LogService, IDisposable
  {
    #region Fields

    /// <summary>
    /// Given to the handler of both clients in GetClient and GetStreamingClient, so the session
    /// cookie set by Login is sent on every later request from any instance.
    /// </summary>
    protected static readonly CookieContainer _cookieContainer;
    /// <summary>
    /// Serialises Login and CheckAuthorization, and guards every write to _needAuthorization made
    /// on the 401 and Unauthorized paths.
    /// </summary>
    protected static readonly Object _loginLocker = new Object();
    /// <summary>
    /// Starts true, so the first authenticated call logs in. Login sets it to false on an OK code
    /// and back to true on any other code; 401 retries and SetErrorToResponse also set it to true.
    /// </summary>
    protected static Boolean _needAuthorization = true;
    /// <summary>
    /// Throughput assumed by CountTimeoutInSecond: one extra second of timeout per 524288 bytes.
    /// </summary>
    private const int minimumBytePerSecond = 524288; // 512 kB
    /// <summary>
    /// Base number of seconds that CountTimeoutInSecond adds to every size-derived timeout.
    /// </summary>
    private const int minimumTimeout = 240;

    private readonly HttpClient _client;
    private readonly string _server;
    private readonly HttpClient _streamingClient;
    private readonly string _urlFormat;
    /// <summary>
    /// MinValue makes the 20-minute age test in CheckAuthorization true until the first successful
    /// login records a real time.
    /// </summary>
    private static DateTime _lastSuccessfulLogin = DateTime.MinValue;
    private bool disposedValue = false;

    #endregion Fields

    #region Constructor

    static KodoHttpRestClient()
    {
      _cookieContainer = new CookieContainer();
    }
    private readonly string _httpprotocol = "https";

    public KodoHttpRestClient(string server)
    {
      // Only null and "" are rejected; a whitespace-only server passes here and fails later when a
      // Uri is built.
      if (string.IsNullOrEmpty(server))
      {
        throw new ArgumentException("Server property cannot be empty");
      }

      this._server = server;
            this._urlFormat = this._httpprotocol + "://" + this._server + "/api/{0}";
      this._client = this.GetClient();
      this._streamingClient = this.GetStreamingClient();
    }

    #endregion Constructor

    #region Methods

    public void Dispose()
    {
      Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
      // disposedValue makes repeat Dispose calls no-ops.
      if (!disposedValue)
      {
        if (disposing)
        {
          // Only this instance's clients are disposed; the static cookie container and login state
          // stay live for other instances.
          _client?.Dispose();
          _streamingClient?.Dispose();
        }
        disposedValue = true;
      }
    }

    /// <summary>
    /// Returns true when the delete gave an empty body or a code of OK, FileNotFound or
    /// CannotFindRequestedResource, so an object that is already gone counts as deleted. It returns
    /// false for any other code, including Other, which DeleteWithNullResponseOrError gives for
    /// every exception.
    /// </summary>
    public bool DeleteProtectedObject(string guid)
    {
      var url = "protected-objects/" + guid;
      url = StringsUtils.RawUrlEncode(url);
      UrlBuilder urlBuilder = new UrlBuilder(url);
      url = urlBuilder.Build();

      // Returns null when the response body is empty, and an error when the request fails.
      RestResponseObject<ErrorResponse> response = DeleteWithNullResponseOrError(url);

      //Means everything went fine
      if (response == null)
      {
        return true;
      }
      else if (response.ErrorCode != KodoErrorCodes.OK &&
          response.ErrorCode != KodoErrorCodes.FileNotFound &&
          response.ErrorCode != KodoErrorCodes.CannotFindRequestedResource)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// On a success status the JSON body is deserialised, and an empty body gives null. For 400 and
    /// above, the parsed error is returned, or EnsureSuccessStatusCode throws into the catch. A
    /// non-success status below 400 also returns null.
    /// </summary>
    public RestResponseObject<ErrorResponse> DeleteWithNullResponseOrError(string url)
    {
      // The Uri is built outside the try, so a url that cannot form a valid Uri throws to the
      // caller instead of returning an error object.
      Uri uri = new Uri(string.Format(this._urlFormat, url));

      RestResponseObject<ErrorResponse> errorContent = null;

      try
      {
        CheckAuthorization();

        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, uri))
        {
          request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpContentType.CONTENT_TYPE_JSON));

          Task<HttpResponseMessage> task = _client.SendAsync(request);
          task.Wait();
          var response = task.Result;

          Task<string> stringTask = response.Content.ReadAsStringAsync();
          stringTask.Wait();

          if (response.IsSuccessStatusCode)
          {
            errorContent = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(stringTask.Result);
          }
          else if ((int)response.StatusCode >= 400)
          {
            errorContent = WebExceptionHandling(response, HttpMethod.Delete.ToString(), uri.ToString());

            if (errorContent == null)
            {
              response.EnsureSuccessStatusCode();
            }
          }
          return errorContent;
        }
      }
      catch (Exception ex)
      {
        Log.Debug(ex, "Request Error:");
        // Any exception lands here, including HttpRequestException from EnsureSuccessStatusCode
        // and failures in CheckAuthorization, and becomes an object whose only set field is
        // ErrorCode Other.
        return new RestResponseObject<ErrorResponse>() { ErrorCode = KodoErrorCodes.Other };
      }
    }

    /// <summary>
    /// Sends ElementSize as both total length and length, so the body is meant to be the whole
    /// element in one request. A null LastWriteTime is sent as default(DateTime), and the time is
    /// formatted with the current culture's ToString.
    /// </summary>
    public Dictionary<string, string> GetElementHeaders(Element el)
    {
      Dictionary<string, string> headers = new Dictionary<string, string>()
      {
        {HttpHeaderKey.TALLATIX_TOTAL_LENGTH, el.ElementSize.ToString() },
        {HttpHeaderKey.TALLATIX_LENGTH, el.ElementSize.ToString() },
        {HttpHeaderKey.TALLATIX_DISPLAY_NAME, StringsUtils.RawUrlEncode(el.DisplayName) },
        {HttpHeaderKey.TALLATIX_MODIFICATION_TIME, el.LastWriteTime.GetValueOrDefault().ToString() },
      };
      return headers;
    }

    /// <summary>
    /// POSTs a list request for the encoded directory path. The body carries the user guid with
    /// offset and limit both 0, and the query carries includesubdirs=true only when asked plus
    /// pointintime as a Unix timestamp.
    /// </summary>
    public List<Element> GetKodoElements(string kodoUserGuid, string path, DateTime pointInTime, bool includeSubdirectory = true)
    {
      MyKodoRequest myKodoRequest = new MyKodoRequest();
      myKodoRequest.MyKodoUserGuid = kodoUserGuid;
      myKodoRequest.Offset = 0;
      myKodoRequest.Limit = 0;

      Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
      // The session header value is the local time as a 17-digit string down to milliseconds,
      // taken freshly on each call.
      requestHeaders.Add(HttpHeaderKey.TALLATIX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff"));

      path = StringsUtils.RawUrlEncode(path);
      UrlBuilder urlBuilder = new UrlBuilder("list/dir/" + path);

      if (includeSubdirectory)
      {
        urlBuilder.AddParam(QueryStringKey.includesubdirs, "true");
      }

      // InPointTime apply PointInTime
      urlBuilder.AddParam(QueryStringKey.pointintime, DateTimeHelper.DateTimeToUnixTimeStamp(pointInTime).ToString());

      var response = SendRequestWithRestResponse<ElementsListResponse, MyKodoRequest>(urlBuilder.Build(), HttpMethod.Post, myKodoRequest, requestHeaders);
      // A failed listing carries no content and gives null.
      return response?.Content?.elements;
    }

    /// <summary>
    /// Same listing as GetKodoElements, plus a type filter and the removal of one leading slash.
    /// "/docs/a" becomes "docs/a", but "//x" only becomes "/x". A null path throws here before any
    /// request is made.
    /// </summary>
    public List<Element> GetKodoElementsByType(string kodoUserGuid, string path, ElementType elementType, DateTime pointInTime, bool includeSubdirectory = true)
    {
      MyKodoRequest myKodoRequest = new MyKodoRequest();
      myKodoRequest.MyKodoUserGuid = kodoUserGuid;
      myKodoRequest.Offset = 0;
      myKodoRequest.Limit = 0;

      Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
      requestHeaders.Add(HttpHeaderKey.TALLATIX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff"));

      if (path.StartsWith("/"))
      {
        path = path.Remove(0, 1);
      }

      path = StringsUtils.RawUrlEncode(path);
      UrlBuilder urlBuilder = new UrlBuilder("list/dir/" + path);

      if (includeSubdirectory)
      {
        urlBuilder.AddParam(QueryStringKey.includesubdirs, "true");
      }
      // InPointTime apply PointInTime
      urlBuilder.AddParam(QueryStringKey.pointintime, DateTimeHelper.DateTimeToUnixTimeStamp(pointInTime).ToString());
      // The enum is sent as its member name, not its number.
      urlBuilder.AddParam(QueryStringKey.type, elementType.ToString());

      var response = SendRequestWithRestResponse<ElementsListResponse, MyKodoRequest>(urlBuilder.Build(), HttpMethod.Post, myKodoRequest, requestHeaders);
      return response?.Content?.elements;
    }

    /// <summary>
    /// Method used Get Stream from KODO Server. Use only with session!!!
    /// </summary>
    public Stream GetStream(string url, Dictionary<string, string> headers, int timeout = -1)
    {
      // Returns the body stream only on a success status. Every other outcome gives null: 400 and
      // above after logging through WebExceptionHandling, statuses below 400, and exceptions
      // logged at Debug. The response is not disposed here, so the caller must dispose the
      // returned stream.
      try
      {
        CheckAuthorization();

        Uri uri = new Uri(string.Format(this._urlFormat, url));

        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
        {
          request.SetTimeoutInSeconds(timeout);
          request.SetHeaders(headers);

          Task<HttpResponseMessage> task = _streamingClient.SendAsync(request);
          task.Wait();
          var response = task.Result;

          if (response.IsSuccessStatusCode)
          {
            Task<Stream> streamTask = response.Content.ReadAsStreamAsync();
            streamTask.Wait();
            return streamTask.Result;
          }
          else if ((int)response.StatusCode >= 400)
          {
            // Unlike most callers, this logs the relative url, not the full uri.
            WebExceptionHandling(response, HttpMethod.Get.ToString(), url);
          }
        }
      }
      catch (Exception exc)
      {
        Log.Debug(exc, "GetStream error:");
      }

      return null;
    }

    /// <summary>
    /// Holds _loginLocker for the whole login, so concurrent callers wait and then see the updated
    /// flag and timestamp. A null response is returned without changing either field.
    /// </summary>
    public RestResponseObject<LoginResponse> Login()
    {
      // Monitor locks are re-entrant, so CheckAuthorization, which already holds this lock, can
      // call Login on the same thread without deadlock.
      lock (_loginLocker)
      {
        LoginRequest loginRequest = new LoginRequest { ClientId = GlobalService.Settings.ClientId, ClientSecret = GlobalService.Settings.ClientSecret };

        string url = "session/login";

        // anonymousAllowed skips CheckAuthorization, which would otherwise call Login again. retry
        // false stops a rejected login from triggering a second login attempt.
        var response = SendRequestWithRestResponse<LoginResponse, LoginRequest>(url, HttpMethod.Post, loginRequest, null, anonymousAllowed: true, retry: false);

        if (response != null)
        {
          if (response.ErrorCode == KodoErrorCodes.OK)
          {
            _lastSuccessfulLogin = DateTime.Now;
            _needAuthorization = false;
            return response;
          }
          else
          {
            _needAuthorization = true;
            // A numeric code from the server with no KodoErrorCodes member is replaced with Other,
            // so callers only ever compare against defined values.
            if (!Enum.IsDefined(typeof(KodoErrorCodes), response.ErrorCode))
            {
              response.ErrorCode = KodoErrorCodes.Other;
            }
          }
        }
        return response;
      }
    }

    /// <summary>
    /// Sends multipart content with PUT through the streaming client. A success body is
    /// deserialised as ResponseType; if that shape does not fit, it is parsed again as an error
    /// object, logged and returned as an error. Statuses of 400 and above return the parsed error
    /// or throw into the catch, which logs at Debug and returns null.
    /// </summary>
    public RestResponseObject<ResponseType> PutMultipart<ResponseType>(string url, MultipartFormDataContent multipartContent, Dictionary<string, string> requestHeaders, int timeout = -1)
    {
      RestResponseObject<ResponseType> response = null;
      var uri = string.Format(this._urlFormat, url);

      try
      {
        CheckAuthorization();

        using (var cancellationTokenSource = new CancellationTokenSource())
        {
          using (var request = new HttpRequestMessage(HttpMethod.Put, uri))
          {
            request.SetTimeoutInSeconds(timeout);
            request.SetHeaders(requestHeaders);

            // The request now owns the content, and disposing the request at the end of the using
            // block also disposes the caller's multipartContent.
            request.Content = multipartContent;

            var task = _streamingClient.SendAsync(request, cancellationTokenSource.Token);
            task.Wait();
            var responseMessage = task.Result;
            if (responseMessage.IsSuccessStatusCode)
            {
              var stringTask = responseMessage.Content.ReadAsStringAsync();
              stringTask.Wait();

              string responseString = stringTask.Result;
              try
              {
                response = JsonConvert.DeserializeObject<RestResponseObject<ResponseType>>(responseString);
              }
              catch (JsonSerializationException)
              {
                var errorResponse = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(responseString);
                if (errorResponse != null)
                {
                  this.LogErrorResponse(url, HttpMethod.Put.ToString(), errorResponse.ErrorCode, null, errorResponse.Content.Details);
                  return this.SetErrorToResponse<ResponseType>(errorResponse);
                }
              }
            }
            else if ((int)responseMessage.StatusCode >= 400)
            {
              RestResponseObject<ErrorResponse> errorResponse = WebExceptionHandling(responseMessage, HttpMethod.Put.ToString(), uri);
              if (errorResponse != null)
              {
                return this.SetErrorToResponse<ResponseType>(errorResponse);
              }

              responseMessage.EnsureSuccessStatusCode();
            }

            return response;
          }
        }
      }
      catch (Exception exc)
      {
        Log.Debug(exc, "DoMultipartPUTAsync Request Error:");
      }

      return response;
    }

    /// <summary>
    /// Uploads fileStream with PUT through the streaming client and deserialises a success body as
    /// ResponseType. A null stream sends a PUT with no body, which SetFolder relies on. fileSize is
    /// used only when SetFileContent wraps a non-seekable throttled stream. Errors follow the
    /// PutMultipart pattern, and exceptions give null.
    /// </summary>
    public RestResponseObject<ResponseType> PutStream<ResponseType>(Dictionary<string, string> headers, Stream fileStream, string url, long fileSize, int timeout = -1)
    {
      RestResponseObject<ResponseType> response = null;
      var uri = string.Format(this._urlFormat, url);

      try
      {
        CheckAuthorization();

        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, uri))
        {
          request.SetTimeoutInSeconds(timeout);
          request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpContentType.CONTENT_TYPE_JSON));

          request.SetHeaders(headers);
          this.SetFileContent(fileStream, fileSize, request);

          // ResponseContentRead waits until the response body is fully read before the task
          // completes.
          var task = _streamingClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
          task.Wait();
          var responseMessage = task.Result;

          if (responseMessage.IsSuccessStatusCode)
          {
            var stringTask = responseMessage.Content.ReadAsStringAsync();
            stringTask.Wait();
            string responseString = stringTask.Result;
            response = JsonConvert.DeserializeObject<RestResponseObject<ResponseType>>(responseString);
          }
          else if ((int)responseMessage.StatusCode >= 400)
          {
            var errorResponse = WebExceptionHandling(responseMessage, HttpMethod.Put.ToString(), uri);

            if (errorResponse != null)
            {
              return this.SetErrorToResponse<ResponseType>(errorResponse);
            }
            responseMessage.EnsureSuccessStatusCode();
          }

          return response;
        }
      }
      catch (Exception exc)
      {
        Log.Debug(exc, "PutStream Request Error:");
        return response;
      }
    }

    /// <summary>
    /// Creates a folder by PUTting an empty element whose stored name is the display name with a
    /// "." prefix. folderPath is joined to that name directly, so it needs its own trailing
    /// separator: "dir/" and "Backup" give "dir/.Backup" before encoding.
    /// </summary>
    public Element SetFolder(string folderName, string folderPath, bool isHidden = false)
    {
      Element folder = new Element();
      folder.Name = "." + folderName;
      folder.DisplayName = folderName;

      folder.Url = StringsUtils.RawUrlEncode(folderPath + folder.Name);
      UrlBuilder urlBuilder = new UrlBuilder(folder.Url);
      // The user guid comes from the global settings, not from a parameter, so the folder always
      // belongs to the configured user.
      urlBuilder.AddParam(QueryStringKey.myKodoUserGuid, GlobalService.Settings.UserGuid);


      if (isHidden)
      {
        // true.ToString() is "True", and it is lower-cased to "true" for the query string.
        urlBuilder.AddParam(QueryStringKey.hidden, true.ToString().ToLower());
      }

      folder.Url = urlBuilder.Build();

      // The element headers describe the folder, and AUTO_BACKUP marks this PUT as a backup
      // operation.
      var headers = GetElementHeaders(folder);
      headers.Add(HttpHeaderKey.TALLATIX_OPERATION, TallatixOperation.AUTO_BACKUP.ToString());

      // Creates the folder as a zero-length PUT with no stream and a timeout of 0 seconds; a
      // failed PUT gives null.
      return this.PutStream<ElementResponse>(headers, null, folder.Url, 0, 0)?.Content?.elements;
    }

    /// <summary>
    /// Re-logs in when the flag is set or the last success is over 20 minutes old; for example, a
    /// login 21 minutes ago fails the test. The result of Login is not checked, so after a failed
    /// login the request still goes out and the flag stays true for the next call.
    /// </summary>
    protected void CheckAuthorization()
    {
      lock (_loginLocker)
      {
        if (_needAuthorization || _lastSuccessfulLogin < DateTime.Now.AddMinutes(-20)) // 20 minutes
        {
          Login();
        }
      }
    }

    /// <summary>
    /// Integer division drops partial chunks: 1,048,576 bytes gives 2 + 240 = 242 seconds, and any
    /// size under 524288 bytes gives 240.
    /// </summary>
    protected int CountTimeoutInSecond(long size)
    {
      return (int)((size / minimumBytePerSecond) + minimumTimeout);
    }

    /// <summary>
    /// Success returns a fresh object with a default ErrorCode and no body read. A 401 sets the
    /// flag and repeats once with retry false; if no retry is left, it falls through to return that
    /// default object. Other codes of 400 and above return the parsed error, or throw into the
    /// catch, which reports Other with the exception message.
    /// </summary>
    protected RestResponseObject<TResponse> Delete<TResponse>(string url, Dictionary<string, string> headers, bool retry = true)
    {
      var restObjectResponse = new RestResponseObject<TResponse>();
      try
      {
        CheckAuthorization();
        HttpMethod method = HttpMethod.Delete;
        Uri uri = new Uri(string.Format(this._urlFormat, url));

        using (HttpRequestMessage request = new HttpRequestMessage(method, uri))
        {
          request.SetHeaders(headers);

          request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpContentType.CONTENT_TYPE_JSON));

          Task<HttpResponseMessage> task = _client.SendAsync(request);
          task.Wait();
          var response = task.Result;


          if (response.StatusCode == HttpStatusCode.Unauthorized)
          {
            WebExceptionHandling(response, method.ToString(), url);
            if (retry)
            {
              lock (_loginLocker)
              {
                _needAuthorization = true;
              }
              // The recursive call runs CheckAuthorization again, and with the flag now set it
              // logs in before resending.
              return Delete<TResponse>(url, headers, retry: false);
            }
          }
          else if ((int)response.StatusCode >= 400)
          {
            var errorResponse = WebExceptionHandling(response, method.ToString(), uri.ToString());
            if (errorResponse != null && errorResponse.Content != null && errorResponse.ErrorCode != KodoErrorCodes.OK)
            {
              restObjectResponse.ErrorCode = errorResponse.ErrorCode;
              restObjectResponse.ErrorResponse = errorResponse.Content;
              return restObjectResponse;
            }
            response.EnsureSuccessStatusCode();
          }
          return restObjectResponse;
        }
      }
      catch (Exception exc)
      {
        Log.Debug(exc, "Request Error:");
        restObjectResponse = new RestResponseObject<TResponse>();
        restObjectResponse.ErrorCode = KodoErrorCodes.Other;
        restObjectResponse.ErrorResponse.Description = exc.Message;
        return restObjectResponse;
      }
    }

    /// <summary>
    /// Chain: KodoSetUpHandler, then an HttpClientHandler with the shared cookies. The three-minute
    /// client timeout covers each whole request, including reading the body.
    /// </summary>
    protected HttpClient GetClient()
    {
      var handler = new HttpClientHandler() { CookieContainer = _cookieContainer, UseCookies = true };
      var client = new HttpClient(new KodoSetUpHandler { InnerHandler = handler })
      {
        Timeout = TimeSpan.FromMinutes(3)
      };
      return client;
    }

    /// <summary>
    /// Chain: KodoSetUpHandler, then a TimeoutHandler with a 600-second DefaultTimeout, then an
    /// HttpClientHandler with the shared cookies. A client Timeout of -1 ms is infinite, so the
    /// HttpClient itself never cancels long uploads or downloads.
    /// </summary>
    protected HttpClient GetStreamingClient()
    {
      HttpClientHandler clientHandler = new HttpClientHandler() { CookieContainer = _cookieContainer, UseCookies = true };

      TimeoutHandler timeoutHandler = new TimeoutHandler { InnerHandler = clientHandler };
      timeoutHandler.DefaultTimeout = TimeSpan.FromSeconds(600);

      KodoSetUpHandler handler = new KodoSetUpHandler() { InnerHandler = timeoutHandler };
      HttpClient client = new HttpClient(handler)
      {
        Timeout = TimeSpan.FromMilliseconds(-1)
      };
      return client;
    }

    /// <summary>
    /// Writes one structured Serilog event, with nulls for the code, status or details when the
    /// caller has none. The try/catch keeps a logging failure from replacing the original error.
    /// </summary>
    protected void LogErrorResponse(string url, string method, KodoErrorCodes? errorCode = null, HttpStatusCode? httpStatusCode = null, string details = null)
    {
      try
      {
        Log.Error("Webrequest error url: {url}, Method: {method}, Kodo error code: {errorCode}, Web error status code: {statusCode}, Error details: {details}",
                   url, method, errorCode, httpStatusCode, details);
      }
      catch (Exception exc)
      {
        Log.Error("LogErrorResponse exception: ", exc);
      }
    }

    /// <summary>
    /// Async version that returns the bare deserialised body instead of a RestResponseObject. A 401
    /// is retried once. Any other non-success status returns default(ResponseType) without calling
    /// WebExceptionHandling. CheckAuthorization still blocks synchronously when it has to log in.
    /// </summary>
    protected async Task<ResponseType> SendAsync<ResponseType, RequestType>(string endpoint, HttpMethod method, RequestType requestBody = default(RequestType), Dictionary<string, string> headers = null, bool anonymousAllowed = false, bool retry = true)
    {
      var result = default(ResponseType);

      Uri requestUri = new Uri(string.Format(this._urlFormat, endpoint));

      try
      {
        if (!anonymousAllowed)
          CheckAuthorization();

        using (HttpRequestMessage request = new HttpRequestMessage(method, requestUri))
        {
          request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpContentType.CONTENT_TYPE_JSON));

          request.SetHeaders(headers);
          request.SetJsonBody(requestBody);

          HttpResponseMessage response = await _client.SendAsync(request);

          if (response.IsSuccessStatusCode)
          {
            result = JsonConvert.DeserializeObject<ResponseType>(await response.Content.ReadAsStringAsync());
          }
          else if (response.StatusCode == HttpStatusCode.Unauthorized)
          {
            WebExceptionHandling(response, method.Method, requestUri.ToString());

            if (retry)
            {
              lock (_loginLocker)
              {
                _needAuthorization = true;
              }

              return await SendAsync<ResponseType, RequestType>(endpoint, method, requestBody, headers, anonymousAllowed, retry: false);
            }
          }

          return result;
        }
      }
      catch (Exception exc)
      {
        Log.Error(exc, "Request Error:");
        return result;
      }
    }

    /// <summary>
    /// Blocking variant for collection endpoints that asks for the vendor JSON media type. retry
    /// defaults to false here, so a 401 is only logged unless the caller opts in. Any failure,
    /// non-success status or exception gives null.
    /// </summary>
    protected KodoCollection<TResponse> SendRequest<TResponse, TRequest>(string endpoint, HttpMethod method, TRequest body = default(TRequest), Dictionary<string, string> headers = null, bool anonymousAllowed = false, bool retry = false)
    {
      KodoCollection<TResponse> result = null;

      try
      {
        if (!anonymousAllowed)
          CheckAuthorization();

        Uri requestUri = new Uri(string.Format(this._urlFormat, endpoint));

        using (HttpRequestMessage request = new HttpRequestMessage(method, requestUri))
        {
          request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpContentType.CONTENT_TYPE_VDN_TALLATIX_KODO_V1_JSON));

          request.SetHeaders(headers);
          request.SetJsonBody(body);

          // .Result blocks the calling thread until the response and its body have arrived.
          HttpResponseMessage response = _client.SendAsync(request).Result;

          if (response.IsSuccessStatusCode)
          {
            result = JsonConvert.DeserializeObject<KodoCollection<TResponse>>(response.Content.ReadAsStringAsync().Result);
          }
          else if (response.StatusCode == HttpStatusCode.Unauthorized)
          {
            WebExceptionHandling(response, method.Method, requestUri.ToString());

            if (retry)
            {
              lock (_loginLocker)
              {
                _needAuthorization = true;
              }

              return SendRequest<TResponse, TRequest>(endpoint, method, body, headers, anonymousAllowed, retry: false);
            }
          }
        }
      }
      catch (Exception exc)
      {
        Log.Error(exc, "SendAsync has thrown an exception");
      }

      return result;
    }

    /// <summary>
    /// Core blocking request used by Login and the listing methods. Success returns the
    /// deserialised envelope. A 401 retries once. Statuses of 400 and above return the parsed error
    /// or throw into the catch. For example, a 500 with a JSON error code keeps that code, while a
    /// 500 with an HTML body comes back as Other.
    /// </summary>
    protected RestResponseObject<ResponseType> SendRequestWithRestResponse<ResponseType, RequestType>(string url, HttpMethod method, RequestType requestBody, Dictionary<string, string> headers, bool anonymousAllowed = false, bool retry = true)
    {
      var restObjectResponse = new RestResponseObject<ResponseType>();
      // Pre-set to Other, so every path that does not replace this object, including exceptions,
      // redirects and an exhausted 401 retry, reports Other instead of a default code.
      restObjectResponse.ErrorCode = KodoErrorCodes.Other;

      Uri uri = new Uri(string.Format(this._urlFormat, url));

      try
      {
        if (!anonymousAllowed)
          CheckAuthorization();

        using (HttpRequestMessage request = new HttpRequestMessage(method, uri))
        {
          request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpContentType.CONTENT_TYPE_JSON));

          request.SetHeaders(headers);
          request.SetJsonBody(requestBody);

          Task<HttpResponseMessage> task = _client.SendAsync(request);
          task.Wait();
          var response = task.Result;

          if (response.IsSuccessStatusCode)
          {
            Task<string> stringTask = response.Content.ReadAsStringAsync();
            stringTask.Wait();
            // An empty or "null" body deserialises to null, which is returned as-is; Login handles
            // that case.
            restObjectResponse = JsonConvert.DeserializeObject<RestResponseObject<ResponseType>>(stringTask.Result);
          }
          else if (response.StatusCode == HttpStatusCode.Unauthorized)
          {
            WebExceptionHandling(response, method.Method, uri.ToString());

            if (retry)
            {
              lock (_loginLocker)
              {
                _needAuthorization = true;
              }

              return SendRequestWithRestResponse<ResponseType, RequestType>(url, method, requestBody, headers, anonymousAllowed, retry: false);
            }
          }
          else if ((int)response.StatusCode >= 400)
          {
            var errorResponse = WebExceptionHandling(response, method.ToString(), url);
            if (errorResponse != null && errorResponse.Content != null && errorResponse.ErrorCode != KodoErrorCodes.OK)
            {
              return SetErrorToResponse<ResponseType>(errorResponse);
            }

            response.EnsureSuccessStatusCode();
          }
          return restObjectResponse;
        }
      }
      catch (Exception exc)
      {
        Log.Error(exc, "Request Error:");
        return restObjectResponse;
      }
    }

    /// <summary>
    /// Do not close/dispose fileStream - underlying implementation of HTTP client will do that
    /// </summary>
    protected void SetFileContent(Stream fileStream, long fileSize, HttpRequestMessage request)
    {
      // With a positive upload limit, the stream is wrapped in ThrottledUploadStream. A seekable
      // wrapper uses StreamContent; otherwise UnbufferingStreamContent with a 4096-byte buffer and
      // the given fileSize is used. A null stream leaves the request without content.
      HttpContent content = null;

      if (fileStream != null)
      {
        if (GlobalService.GetMaximumUploadBytesPerSecond() > 0)
        {
          ThrottledUploadStream throttled = new ThrottledUploadStream(fileStream);

          if (throttled.CanSeek)
          {
            content = new StreamContent(throttled);
          }
          else
          {
            content = new UnbufferingStreamContent(throttled, 4096, fileSize);
          }
        }
        else
        {
          content = new StreamContent(fileStream);
        }

        this.SetHttpContentHeadersKey(content, HttpHeaderKey.CONTENT_TYPE, HttpContentType.CONTENT_TYPE_OCTET_STREAM);
        request.SetHttpRequestMessageHeadersKey("Expect", "");  // disable 100 Continue since it's fixed length, and possibly quicker
        request.Content = content;
      }
    }

    protected void SetHttpContentHeadersKey(HttpContent content, string key, string value)
    {
      // Remove-then-add leaves exactly one value, because Add on its own would append to an
      // existing header.
      if (content.Headers.Contains(key))
      {
        content.Headers.Remove(key);
        content.Headers.Add(key, value);
      }
      else
      {
        content.Headers.Add(key, value);
      }
    }

    /// <summary>
    /// Parses the body only when it is JSON. It returns the error object only when it carries
    /// content and a code other than OK, and null otherwise, so callers can fall back to
    /// EnsureSuccessStatusCode.
    /// </summary>
    protected RestResponseObject<ErrorResponse> WebExceptionHandling(HttpResponseMessage webResponse, string method, string url)
    {
      // Reads the error body and branches on the media type. JSON with an error code other than OK
      // is logged and returned. JSON without one is neither logged nor returned. Any other type is
      // logged with the status only. A response without a Content-Type header throws inside the
      // try, so it is logged and gives null.
      RestResponseObject<ErrorResponse> errorResponse = null;

      try
      {
        var task = webResponse.Content.ReadAsStringAsync();
        task.Wait();

        string mediaType = webResponse.Content.Headers.ContentType.MediaType;

        if (mediaType == HttpContentType.CONTENT_TYPE_JSON || mediaType == HttpContentType.CONTENT_TYPE_JSON_UTF8)
        {
          errorResponse = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(task.Result);
          if (errorResponse != null && errorResponse.Content != null && errorResponse.ErrorCode != KodoErrorCodes.OK)
          {
            this.LogErrorResponse(url, method, errorResponse.ErrorCode, webResponse.StatusCode, errorResponse.Content.Details);
            return errorResponse;
          }
        }
        else
        {
          this.LogErrorResponse(url, method, null, webResponse.StatusCode, null);
        }
      }
      catch (Exception e)
      {
        Log.Error(e, "WebExceptionHandling error:");
      }

      return errorResponse;
    }

    /// <summary>
    /// Copies the error code and error content into an envelope of the caller's type, so typed
    /// methods can return errors. An Unauthorized code sets the flag, so the next authenticated
    /// call logs in again; no retry happens here.
    /// </summary>
    private RestResponseObject<ResponseType> SetErrorToResponse<ResponseType>(RestResponseObject<ErrorResponse> errorRestResponse)
    {
      var response = new RestResponseObject<ResponseType>();

      response.ErrorCode = errorRestResponse.ErrorCode;
      response.ErrorResponse = errorRestResponse.Content;
      if (response.ErrorCode == KodoErrorCodes.Unauthorized)
      {
        lock (_loginLocker)
        {
          _needAuthorization = true;
        }
      }
      return response;
    }


    #endregion Methods
  }
}
