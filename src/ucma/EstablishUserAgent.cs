/*
 * Callback types signalling that a user endpoint was established or terminated, that a queued
 * request should be processed, or that a pending request finished.
 */
using System;
using Microsoft.Rtc.Collaboration;
using ApplicationProvisioning;
using log4net;
using System.Management;

namespace com.siemens.symphonia.ucma
{
	public delegate void EstablishUserEndpointCompleted(UcmaUserAgent userAgent, Exception ex);

	public delegate void TerminateUserEndpointCompleted(UcmaUserAgent userAgent, Exception ex);

	public delegate void InputQueueProcessElement(PendingRequest request);
	public delegate void PendingRequestResponse(PendingRequest pendingRequest, Exception ex);
}
