/*
 * Abstract base for a vendor device object: derived classes supply the device-specific work
 * through the abstract methods, and this class wraps it in the command protocol. Three socket
 * servers are started on their configured ports: the XML server carries subscribe, start, force
 * and stop commands plus the capture-complete event; the video and sample servers carry frame and
 * sample requests. Each command handler checks and updates the shared _Capturing flag under
 * _StateLock, calls the derived hook, then serializes a response and sends it on the XML server.
 * One ManualResetEvent is shared by server start-up and the capture-complete round trip.
 * ShutdownDevice stops the device first, then the servers.
 */
using System;
using System.Threading;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using Peltevel.Gov.OBBERIA.EC.Entities;
using Peltevel.Gov.OBBERIA.EC.Messages;
using Peltevel.Gov.OBBERIA.EC.SocketAgents;
using Peltevel.Gov.OBBERIA.EC.SocketServer;
using Peltevel.Gov.OBBERIA.EC.Utilities;
using libMobileEyes.Net;

namespace ALTELIO.MobileEyes.VendorDeviceManager
    {
    using Peltevel.Gov.OBBERIA.EC.SocketServer.Delegates;

    public abstract class BaseDeviceObject : IDeviceObject
        {
        /// <summary>
        /// Category string passed to every TraceLogger.Log call in this class, so all its trace
        /// entries group under one category.
        /// </summary>
        protected const string _TraceCategoryName = "VDM";

        /// <summary>
        /// Guards _Capturing across the check-then-set in the start, force and stop handlers and in
        /// SendCaptureComplete. Each response is also built and sent inside the lock, so responses
        /// leave in the same order the state changes happened.
        /// </summary>
        protected object _StateLock = new object();

        /// <summary>
        /// True from a successful start until a stop, a force, a capture complete or a failed start
        /// clears it. Start rejects with AlreadyStarted while it is true; stop and force reject
        /// with AlreadyStopped while it is false.
        /// </summary>
        protected bool _Capturing;
        /// <summary>
        /// Ports read when the matching StartXmlSocket, StartVideoSocket or StartSampleSocket
        /// creates its server. They must be assigned before those calls, otherwise the default of
        /// zero is passed.
        /// </summary>
        protected int  XmlSocketServerPort;
        protected int  VideoSocketServerPort;
        protected int  SampleSocketServerPort;

        // These members are to allow shutdown to be timely and graceful
        protected bool shuttingDown;
        /// <summary>
        /// Signaled by each server's started callback, by a start method that skips creation, and
        /// by the capture-complete response. A manual-reset event stays signaled until Reset, and
        /// SendCaptureComplete is the only place here that resets it. Because every source shares
        /// the one event, a waiter cannot tell which of them signaled it.
        /// </summary>
        protected ManualResetEvent _ThreadNotifyingEvent = new ManualResetEvent(false);
        /// <summary>
        /// Each flag is cleared just before its server is constructed, so each server is created at
        /// most once per instance, even if construction then throws. Later calls only signal
        /// _ThreadNotifyingEvent.
        /// </summary>
        protected bool okStartXmlSocketServer = true;
        protected bool okStartVideoSocketServer = true;
        protected bool okStartSampleSocketServer = true;

        /// <summary>
        /// Raised only through RaiseOnDeviceArrivalEventRequest and
        /// RaiseOnDeviceRemovalEventRequest; this class never subscribes to either event itself.
        /// </summary>
        public event DeviceArrivalEventRequestHandler OnDeviceArrivalEventRequest;
        public event DeviceRemovalEventRequestHandler OnDeviceRemovalEventRequest;

        /// <summary>
        /// Gets the device URI for the device connected to Vendor Device Application.
        /// </summary>
        /// <value>
        ///	<para>The device URI.</para>
        /// </value>
        public string DeviceUri { get; set; }

        /// <summary>
        /// Gets the URI of the endpoint that will carry the Sample information.
        /// </summary>
        /// <value>
        ///	<para>Sample URI.</para>
        /// </value>
        public string SampleUri { get; set; }

        /// <summary>
        /// Gets the URI of the endpoint that will carry the Video information.
        /// </summary>
        /// <value>
        ///	<para>Video URI.</para>
        /// </value>
        public string VideoUri { get; set; }

        /// <summary>
        /// Read by SendVideoFrame: CurrentFrame answers NextFrame requests and SampleFrame answers
        /// CurrentFrame requests. CaptureCompleteResponse sets SampleFrame back to null.
        /// </summary>
        protected byte[] CurrentFrame { get; set; }
        protected byte[] SampleFrame  { get; set; }
         
        /// <summary>
        /// Null until the matching Start*Socket method runs. ShutdownDevice checks for null before
        /// shutting each one down, but the command handlers call XmlSocketServer.Send without a
        /// null check.
        /// </summary>
        protected XmlSocketServer   XmlSocketServer   { get; set; }
        protected VideoSocketServer VideoSocketServer { get; set; }
        protected SampleSocketServer SampleSocketServer { get; set; }

        /// <summary>
        /// Initializes the device that is attached to the Vendor Device Manager.
        /// </summary>
        public abstract RME_Error Initialize();

        /// <summary>
        /// Shutdown all communication between device and Vendor Device Manager.
        /// </summary>
        public abstract void      Shutdown();

        /// <summary>
        /// Turns on the subscription mode. When in subscription mode, the user can identify if the device is
        /// currently in capture mode or not.
        /// </summary>
        /// <param name="subscriptionRequest"></param>
        public abstract void      Subscribe(DeviceCommandRequest subscriptionRequest);

        /// <summary>
        /// Starts the capture of video started.
        /// </summary>
        /// <param name="startCaptureRequest"></param>
        public abstract void      StartCapture(DeviceCommandRequest startCaptureRequest);

        /// <summary>
        /// Notify device object that session is forcibly closed only by VDM
        /// </summary>
        /// <param name="forceCaptureRequest"></param>
        public abstract void      ForceCapture(DeviceCommandRequest forceCaptureRequest);

        /// <summary>
        /// Stops the capturing of video by the device.
        /// </summary>
        /// <param name="stopCaptureRequest"></param>
        public abstract void      StopCapture(DeviceCommandRequest stopCaptureRequest);

        /// <summary>
        /// Gets the current frame from the device.
        /// </summary>
        /// <param name="getFrameRequest"></param>
        public abstract void      GetFrame(BERRequest getFrameRequest);

        /// <summary>
        /// Gets the a frame from the device that has the criteria to be a good capture for a particular biometric
        /// type like fingerprint or iris or face.
        /// </summary>
        /// <param name="getSampleRequest"></param>
        public abstract void      GetSample(BERRequest getSampleRequest);

        /// <summary>
        /// Order matters here. The derived Shutdown runs first, followed by a fixed 5000 ms pause
        /// while the device stops. Only after the pause is shuttingDown set, so a Start*Socket call
        /// made before that point can still create a server. Servers then close sample first, video
        /// second and XML last, which keeps the command channel open longest.
        /// </summary>
        public void ShutdownDevice()
            {
            Shutdown();
            Thread.Sleep(5000);

            shuttingDown = true;

            if (null != SampleSocketServer)
                SampleSocketServer.Shutdown();

            if (null != VideoSocketServer)
                VideoSocketServer.Shutdown();

            if (null !=  XmlSocketServer)
                XmlSocketServer.Shutdown();
            }

        public void StartCaptureRequest(DeviceCommandRequest startCaptureRequest)
            {
            // The response copies the request's RequestId. That same value becomes the
            // CorrelationID of the outgoing socket message, which ties the reply to its request.
            DeviceCommandResponse startCaptureResponse = new DeviceCommandResponse();
            startCaptureResponse.RequestId = startCaptureRequest.RequestId;
            startCaptureResponse.Return    = new DeviceCommandResponseReturn();

            lock (_StateLock)
                {
                try
                    {
                    // Video is attached before the state check. A rejected or failed start
                    // therefore still carries a Video element, but its VideoURI is left unset.
                    startCaptureResponse.Video = new DeviceCommandResponseVideo();
                    if (!_Capturing)
                        {
                        // The flag is set before the derived StartCapture runs. If StartCapture
                        // throws, the catch below clears the flag again, so a failed start never
                        // leaves the object marked as capturing.
                        _Capturing = true;
                        StartCapture(startCaptureRequest);

                        startCaptureResponse.Video.VideoURI = VideoUri;

                        startCaptureResponse.Return.Value   = ReturnValueCode.Success;
                        startCaptureResponse.Return.FailureReason = FailureReasonCode.None;
                        }
                    else
                        {
                        startCaptureResponse.Return.Value = ReturnValueCode.Failure;
                        startCaptureResponse.Return.FailureReason = FailureReasonCode.AlreadyStarted;
                        }
                    }
                catch (Exception ex)
                    {
                    _Capturing = false;
                    // On failure the sample buffer is cleared through CaptureCompleteResponse, so
                    // the next CurrentFrame request returns Failure instead of an older sample.
                    CaptureCompleteResponse(new DeviceEventResponse());
                    TraceLogger.Log(string.Format("Start Capture exception:{0}, {1}", ex.Message, ex.StackTrace), _TraceCategoryName, Commands.StartCapture.ToString());
                    startCaptureResponse.Return.Value = ReturnValueCode.Failure;
                    startCaptureResponse.Return.FailureReason = FailureReasonCode.Unknown;
                    }

                // The response is serialized once for the message body as ASCII bytes, and once
                // more for the trace log. It is sent on every path: success, AlreadyStarted and
                // exception.
                var startCaptureMessage = new SocketMessage
                                              {
                                              IsRequest     = false,
                                              MessageType   = MessageType.MSG_BIO_CMD_START_CAPTURE_RESPONSE,
                                              CorrelationID = startCaptureResponse.RequestId,
                                              Message       = System.Text.Encoding.ASCII.GetBytes(MessageSerializer.Serialize(startCaptureResponse))
                                                         };
                
                TraceLogger.Log(MessageSerializer.Serialize(startCaptureResponse), _TraceCategoryName, Commands.StartCapture.ToString());
                XmlSocketServer.Send(startCaptureMessage);
                }
            }

        /// <summary>
        /// This method send CaptureComplete event to EC, Saves sample and Trace Sample URI
        /// </summary>
        public void SendCaptureComplete()
            {
            lock (_StateLock)
                {
                // Capture ends here whether or not the remote side ever answers the event that
                // follows.
                _Capturing = false;

                DeviceEventRequest eventRequest      = new DeviceEventRequest();
                eventRequest.CaptureComplete         = new DeviceEventRequestCaptureComplete();
                eventRequest.CaptureComplete.SampleURI = SampleUri;
                // A capture-complete event is a request that starts here, so it gets a fresh GUID
                // as its RequestId. That GUID also becomes the CorrelationID the reply must carry.
                eventRequest.RequestId               = Guid.NewGuid().ToString();
                TraceLogger.Log(MessageSerializer.Serialize(eventRequest), _TraceCategoryName,Events.CaptureComplete.ToString());
                var eventReqMessage                  = new SocketMessage
                                                           {
                                                           IsRequest     = true,
                                                           MessageType   = MessageType.MSG_BIO_EVENT_CAPTURE_COMPLETE_REQUEST,
                                                           CorrelationID = eventRequest.RequestId,
                                                           Message       = System.Text.Encoding.ASCII.GetBytes(MessageSerializer.Serialize(eventRequest))
                                                           };

                // Reset before sending, so a reply that comes back at once is not erased.
                _ThreadNotifyingEvent.Reset();
                // Sent while _StateLock is still held. The reply is handled by
                // XmlSocketServer_OnCaptureCompleteResponse, which does not take the lock, so it
                // can run and signal the wait below while the lock is held.
                XmlSocketServer.Send(eventReqMessage);

                //Change for ECEnrolServer asynchronous , wait for response after sending CaptureCompleteRequest Event
                // SendCaptureComplete holds _StateLock for up to 10 seconds here. Start, force and
                // stop requests block until the capture-complete response sets the event or the
                // wait times out. On timeout the sample buffer is cleared anyway, so a missing
                // reply never leaves SampleFrame set.
                if (false == _ThreadNotifyingEvent.WaitOne(10000))
                    CaptureCompleteResponse(new DeviceEventResponse());
                }
            }

        /// <summary>
        /// This method receive event Response and Cleanup SampleBuffer ( To send latest frame to the VIU )
        /// </summary>
        /// <param name="eventResponse"></param>
        public void CaptureCompleteResponse(DeviceEventResponse eventResponse)
            {
            // The argument is not read. Setting SampleFrame to null makes SendVideoFrame answer
            // CurrentFrame requests with Failure until a new sample is stored.
            SampleFrame = null;
            }

        /// <summary>
        /// Works like StopCaptureRequest, but it calls the derived ForceCapture and does not call
        /// CaptureCompleteResponse, so SampleFrame is left as it is.
        /// </summary>
        public void ForceCaptureRequest(DeviceCommandRequest forceCaptureRequest)
            {
            TraceLogger.Log(string.Format("Force Capture command received from EC with RequestId:{0}", forceCaptureRequest.RequestId), _TraceCategoryName, Commands.ForceCapture.ToString());
            DeviceCommandResponse forceCaptureResponse = new DeviceCommandResponse();
            forceCaptureResponse.RequestId             = forceCaptureRequest.RequestId;
            forceCaptureResponse.Return                = new DeviceCommandResponseReturn();

            lock (_StateLock)
                {
                // If no capture is running, the method answers Failure/AlreadyStopped and the
                // derived ForceCapture is never called.
                if (!_Capturing)
                    {
                    forceCaptureResponse.Return.Value         = ReturnValueCode.Failure;
                    forceCaptureResponse.Return.FailureReason = FailureReasonCode.AlreadyStopped;
                    }
                else
                    {
                    try
                        {
                        // The flag is cleared before ForceCapture runs. If ForceCapture throws,
                        // the capture is still treated as ended, and the reply is Failure/Unknown.
                        _Capturing = false;
                        ForceCapture(forceCaptureRequest);

                        forceCaptureResponse.Return.Value         = ReturnValueCode.Success;
                        forceCaptureResponse.Return.FailureReason = FailureReasonCode.None;
                        }
                    catch
                        {
                        forceCaptureResponse.Return.Value         = ReturnValueCode.Failure;
                        forceCaptureResponse.Return.FailureReason = FailureReasonCode.Unknown;
                        }
                    }

                // The response is sent on every branch. It carries the request's RequestId as its
                // CorrelationID.
                var forceCaptureMessage = new SocketMessage
                                              {
                                              IsRequest     = false,
                                              MessageType   = MessageType.MSG_BIO_CMD_FORCE_CAPTURE_RESPONSE,
                                              CorrelationID = forceCaptureResponse.RequestId,
                                              Message       = System.Text.Encoding.ASCII.GetBytes(MessageSerializer.Serialize(forceCaptureResponse))
                                              };
                
                TraceLogger.Log(MessageSerializer.Serialize(forceCaptureResponse), _TraceCategoryName,Commands.ForceCapture.ToString());
                XmlSocketServer.Send(forceCaptureMessage);
                }
            }

        /// <summary>
        /// Mirrors ForceCaptureRequest, except that it calls the derived StopCapture and also
        /// clears SampleFrame after a successful stop.
        /// </summary>
        public void StopCaptureRequest(DeviceCommandRequest stopCaptureRequest)
            {
            DeviceCommandResponse stopCaptureResponse = new DeviceCommandResponse();
            stopCaptureResponse.RequestId             = stopCaptureRequest.RequestId;
            stopCaptureResponse.Return                = new DeviceCommandResponseReturn();

            lock (_StateLock)
                {
                if (!_Capturing)
                    {
                    stopCaptureResponse.Return.Value         = ReturnValueCode.Failure;
                    stopCaptureResponse.Return.FailureReason = FailureReasonCode.AlreadyStopped;
                    }
                else
                    {
                    try
                        {
                        // The flag is cleared first. If StopCapture throws, capture stays marked
                        // as stopped, the reply is Failure/Unknown, and SampleFrame is not
                        // cleared.
                        _Capturing = false;
                        StopCapture(stopCaptureRequest);

                        stopCaptureResponse.Return.Value         = ReturnValueCode.Success;
                        stopCaptureResponse.Return.FailureReason = FailureReasonCode.None;

                        // Runs only after StopCapture returns, so a failed stop leaves the last
                        // sample in place.
                        CaptureCompleteResponse(new DeviceEventResponse());
                        }
                    catch
                        {
                        stopCaptureResponse.Return.Value         = ReturnValueCode.Failure;
                        stopCaptureResponse.Return.FailureReason = FailureReasonCode.Unknown;
                        }
                    }

                var stopCaptureMessage                   = new SocketMessage
                                                               {
                                                               IsRequest     = false,
                                                               MessageType   = MessageType.MSG_BIO_CMD_STOP_CAPTURE_RESPONSE,
                                                               CorrelationID = stopCaptureResponse.RequestId,
                                                               Message       = System.Text.Encoding.ASCII.GetBytes(MessageSerializer.Serialize(stopCaptureResponse))
                                                               };

                TraceLogger.Log(MessageSerializer.Serialize(stopCaptureResponse), _TraceCategoryName,Commands.StopCapture.ToString());
                XmlSocketServer.Send(stopCaptureMessage);
                }
            }

        /// <summary>
        /// Replies directly without calling the abstract Subscribe and without taking _StateLock.
        /// The reply always carries Unknown/BadArgument with Detected set to false; the catch
        /// branch, which reports Failure/Unknown, is reached only if building the response throws.
        /// </summary>
        protected void XmlSocketServer_OnSubscriptionRequest(DeviceCommandRequest subscriptionRequest)
            {
            TraceLogger.Log(string.Format("Subriscription command request received from EC with RequestId:{0}", subscriptionRequest.RequestId), _TraceCategoryName, Commands.Subscribe.ToString());
            DeviceCommandResponse subscriptionResponse = new DeviceCommandResponse();
            subscriptionResponse.RequestId             = subscriptionRequest.RequestId;
            subscriptionResponse.Return                = new DeviceCommandResponseReturn();

            try
                {
                subscriptionResponse.Return.Value         = ReturnValueCode.Unknown;
                subscriptionResponse.Return.FailureReason = FailureReasonCode.BadArgument;
                subscriptionResponse.State                = new DeviceCommandResponseState();
                subscriptionResponse.State.Detected       = false;
                }
            catch
                {
                subscriptionResponse.Return.Value         = ReturnValueCode.Failure;
                subscriptionResponse.Return.FailureReason = FailureReasonCode.Unknown;
                }

            // The response reuses the request's RequestId as its CorrelationID and is sent as
            // ASCII-encoded XML on the command channel.
            var subscriptionMessage = new SocketMessage
                                          {
                                          IsRequest     = false,
                                          MessageType   = MessageType.MSG_BIO_CMD_SUBSCRIBE_RESPONSE,
                                          CorrelationID = subscriptionResponse.RequestId,
                                          Message       = System.Text.Encoding.ASCII.GetBytes(MessageSerializer.Serialize(subscriptionResponse))
                                          };
            TraceLogger.Log(string.Format("Subriscription command response sent to EC for RequestId:{0}", subscriptionRequest.RequestId), _TraceCategoryName, Commands.Subscribe.ToString());

            XmlSocketServer.Send(subscriptionMessage);
            }

        /// <summary>
        /// Each XML command handler logs the full serialized request, then hands it to the public
        /// method. That method does the state check, the response and the send.
        /// </summary>
        protected void XmlSocketServer_OnStartCaptureRequest(DeviceCommandRequest startCaptureRequest)
            {
            TraceLogger.Log(MessageSerializer.Serialize(startCaptureRequest), _TraceCategoryName, Commands.StartCapture.ToString());
            StartCaptureRequest(startCaptureRequest);
            }

        protected void XmlSocketServer_OnForceCaptureRequest(DeviceCommandRequest forceCaptureRequest)
            {
            TraceLogger.Log(MessageSerializer.Serialize(forceCaptureRequest), _TraceCategoryName, Commands.ForceCapture.ToString());
            ForceCaptureRequest(forceCaptureRequest);
            }

        protected void XmlSocketServer_OnStopCaptureRequest(DeviceCommandRequest stopCaptureRequest)
            {
            TraceLogger.Log(MessageSerializer.Serialize(stopCaptureRequest), _TraceCategoryName, Commands.StopCapture.ToString());
            StopCaptureRequest(stopCaptureRequest);
            }

        /// <summary>
        /// Handles the reply to the event sent by SendCaptureComplete. Setting the event releases
        /// that method's 10-second wait. If this handler took _StateLock, it would block until that
        /// timeout ran out.
        /// </summary>
        private void XmlSocketServer_OnCaptureCompleteResponse(DeviceEventResponse eventResponse)
            {
            TraceLogger.Log(MessageSerializer.Serialize(eventResponse), _TraceCategoryName, Events.CaptureComplete.ToString());
            CaptureCompleteResponse(eventResponse);

            //Change for ECEnrolServer asynchronous,Release for next sequential mode for CaptureCompleteEvent
            _ThreadNotifyingEvent.Set();
            }

        /// <summary>
        /// Frame requests pass straight to GetFrame without being logged, unlike the other request
        /// handlers.
        /// </summary>
        protected void VideoSocketServer_OnFrameRequest(BERRequest getFrameRequest)
            {
            GetFrame(getFrameRequest);
            }

        /// <summary>
        /// Logs only the RequestId and leaves the reply to the derived GetSample.
        /// </summary>
        protected void SampleSocketServer_OnSampleRequest(BERRequest getSampleRequest)
            {
            TraceLogger.Log(string.Format("Get sample command request received from EC with RequestId:{0}", getSampleRequest.RequestId), _TraceCategoryName, Commands.GetSample.ToString());
            GetSample(getSampleRequest);
            }

        /// <summary>
        /// The handler field is read twice, once for the null check and once for the call. With no
        /// subscribers, nothing is raised.
        /// </summary>
        protected void RaiseOnDeviceArrivalEventRequest(DeviceManagerEventRequest deviceArrival)
            {
            if (null != OnDeviceArrivalEventRequest)
                OnDeviceArrivalEventRequest(deviceArrival);
            }

        protected void RaiseOnDeviceRemovalEventRequest(DeviceManagerEventRequest deviceRemoval)
            {
            if (null != OnDeviceRemovalEventRequest)
                OnDeviceRemovalEventRequest(deviceRemoval);
            }

        /// <summary>
        /// Shared helper for derived classes to answer a frame request on the server they pass in.
        /// A null server makes it return silently. The body is produced by BERResponse.Serialize,
        /// not by MessageSerializer plus ASCII encoding as the XML replies are.
        /// </summary>
        protected void SendVideoFrame(BERRequest request, string formatType, BaseSocketServer socketServer)
            {
            if (socketServer == null)
                return;

            var frameResponse                           = new BERResponse();
            frameResponse.RequestId                     = request.RequestId;
            frameResponse.MessageType                   = BERMessageType.VideoFrame;

            frameResponse.BiometricSample               = new BERBiometricSample();
            frameResponse.BiometricSample.Format        = formatType;
            frameResponse.Return                        = new BERReturn();
            // A CurrentFrame request code sends the SampleFrame buffer, and a NextFrame code sends
            // the CurrentFrame buffer. In both cases a null buffer gives Failure/Unknown and a
            // non-null one gives Success/None.
            if (request.RequestCode == BERRequestCode.CurrentFrame)
                {
                frameResponse.BiometricSample.Data      = SampleFrame;
                if (frameResponse.BiometricSample.Data == null)
                    {
                    frameResponse.Return.ReturnValue     = ReturnValueCode.Failure;
                    frameResponse.Return.FailureReason   = FailureReasonCode.Unknown;
                    }
                else
                    {
                    frameResponse.Return.ReturnValue     = ReturnValueCode.Success;
                    frameResponse.Return.FailureReason   = FailureReasonCode.None;
                    }
                }
            else if (request.RequestCode == BERRequestCode.NextFrame)
                {
                frameResponse.BiometricSample.Data      = CurrentFrame;
                if (frameResponse.BiometricSample.Data == null)
                    {
                    frameResponse.Return.ReturnValue     = ReturnValueCode.Failure;
                    frameResponse.Return.FailureReason   = FailureReasonCode.Unknown;
                    }
                else
                    {
                    frameResponse.Return.ReturnValue     = ReturnValueCode.Success;
                    frameResponse.Return.FailureReason   = FailureReasonCode.None;
                    }
                }

            var socketMessage                           = new SocketMessage();
            socketMessage.IsRequest                     = false;
            socketMessage.CorrelationID                 = frameResponse.RequestId;
            // Only NextFrame maps to MSG_BIO_VIDEO_FRAME_RESPONSE. Every other request code,
            // including codes that match neither branch above, is sent as
            // MSG_BIO_VIDEO_FRAME_CURRENT_RESPONSE. For those unmatched codes, Data and the return
            // values are left unset.
            if (request.RequestCode == BERRequestCode.NextFrame)
                socketMessage.MessageType               = MessageType.MSG_BIO_VIDEO_FRAME_RESPONSE;
            else
                socketMessage.MessageType               = MessageType.MSG_BIO_VIDEO_FRAME_CURRENT_RESPONSE;
            socketMessage.Message                       = frameResponse.Serialize();

            socketServer.Send(socketMessage);
            }

        /// <summary>
        /// The state argument is not used. The server is created at most once. When creation is
        /// skipped because of shutdown or an earlier run, the event is signaled anyway, so a caller
        /// waiting on it is not left blocked.
        /// </summary>
        protected void StartXmlSocket(Object state)
            {
            try
                {
                if (!shuttingDown && okStartXmlSocketServer)
                    {
                    okStartXmlSocketServer = false;
                    XmlSocketServer = new XmlSocketServer(XmlSocketServerPort);
                    // All handlers are attached before Start, so no request that arrives right
                    // after start-up is missed. The started callback signals
                    // _ThreadNotifyingEvent.
                    XmlSocketServer.OnSocketServerStarted += XmlSocketServer_OnSocketServerStarted;
                    XmlSocketServer.OnSubscriptionRequest += XmlSocketServer_OnSubscriptionRequest;
                    XmlSocketServer.OnStartCaptureRequest += XmlSocketServer_OnStartCaptureRequest;
                    XmlSocketServer.OnForceCaptureRequest += XmlSocketServer_OnForceCaptureRequest;
                    XmlSocketServer.OnStopCaptureRequest  += XmlSocketServer_OnStopCaptureRequest;
                    XmlSocketServer.OnCaptureCompleteResponse  += XmlSocketServer_OnCaptureCompleteResponse;
                    XmlSocketServer.Start();
                    }
                else
                    {
                    _ThreadNotifyingEvent.Set();
                    }
                }
            catch (Exception ex)
                {
                // Only the stack trace is logged, not the message. The exception is rethrown
                // afterwards, and okStartXmlSocketServer stays false, so no later call will try
                // again.
                TraceLogger.Log("StartXmlSocket failed with: " + ex.StackTrace.ToString(), _TraceCategoryName, "ERROR");
                throw(ex);
                }
            }

        /// <summary>
        /// Same pattern as StartXmlSocket, for the video server. The only request handler attached
        /// is the frame request, which goes on to GetFrame.
        /// </summary>
        protected void StartVideoSocket(Object state)
            {
            try
                {
                if (!shuttingDown && okStartVideoSocketServer)
                    {
                    okStartVideoSocketServer = false;
                    VideoSocketServer = new VideoSocketServer(VideoSocketServerPort);
                    VideoSocketServer.OnSocketServerStarted += VideoSocketServer_OnSocketServerStarted;
                    VideoSocketServer.OnFrameRequest += VideoSocketServer_OnFrameRequest;
                    VideoSocketServer.Start();
                    }
                else
                    {
                    _ThreadNotifyingEvent.Set();
                    }
                }
            catch (Exception ex)
                {
                TraceLogger.Log("StartVideoSocket failed with: " + ex.StackTrace.ToString(), _TraceCategoryName, "ERROR");
                throw(ex);
                }
            }

        /// <summary>
        /// Same pattern as StartXmlSocket, for the sample server. Sample requests go to GetSample.
        /// </summary>
        protected void StartSampleSocket(Object state)
            {
            try
                {
                if (!shuttingDown && okStartSampleSocketServer)
                    {
                    okStartSampleSocketServer = false;
                    SampleSocketServer = new SampleSocketServer(SampleSocketServerPort);
                    SampleSocketServer.OnSocketServerStarted += SampleSocketServer_OnSocketServerStarted;
                    SampleSocketServer.OnSampleRequest += SampleSocketServer_OnSampleRequest;
                    SampleSocketServer.Start();
                    }
                else
                    {
                    _ThreadNotifyingEvent.Set();
                    }
                }
            catch (Exception ex)
                {
                TraceLogger.Log("StartSampleSocket failed with: " + ex.StackTrace.ToString(), _TraceCategoryName, "ERROR");
                throw(ex);
                }
            }
        
        /// <summary>
        /// Each started callback signals the shared event, so a caller that starts a server and
        /// then waits can go on once it is listening.
        /// </summary>
        protected void XmlSocketServer_OnSocketServerStarted()
            {
            _ThreadNotifyingEvent.Set();
            }

        protected void VideoSocketServer_OnSocketServerStarted()
            {
            _ThreadNotifyingEvent.Set();
            }

        protected void SampleSocketServer_OnSocketServerStarted()
            {
            _ThreadNotifyingEvent.Set();
            }
        }
    }
