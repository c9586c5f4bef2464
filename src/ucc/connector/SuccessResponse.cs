/*
 * A success response that adds nothing of its own and hands request and user identifiers to its
 * base.
 */
using System;

namespace com.siemens.symphonia.ucc.connector
{
    public class SuccessResponse : UccResponse
    {
        public SuccessResponse()
        {
        }

        public SuccessResponse(String requestId, String userId)
            : base(requestId, userId)
        {
        }

        public override String ToString()
        {
            // The text is the base response's own, unchanged.
            return base.ToString();
        }
    }
}
