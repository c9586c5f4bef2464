/*
 * Contract for a session back end: Open with parameters, an event callback and a session id,
 * Execute requests into responses, and Close it.
 */
using System.Web;
using System.Web.Services;
using log4net;
using log4net.Config;


using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.enums;
using System.Security.Principal;

namespace UccProxyWS {
	public delegate void FireEventCallback(UccEvent uccEvent);

	public interface OcsInterface 
	{
		bool Open(SessionParameter[] parameters, FireEventCallback eventCallback, string sessionId);

		void Close();

		UccResponse Execute(UccRequest request); 
	}
}
