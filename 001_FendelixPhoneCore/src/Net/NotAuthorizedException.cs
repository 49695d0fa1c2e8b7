/*
 * InvalidOperationException subtype that StreamingSession closes with when the server answers
 * noauth.
 */
using System;

namespace Fendelix.Phone.Core.Net {
    public class NotAuthorizedException : InvalidOperationException {
        public NotAuthorizedException() : base() {}
        public NotAuthorizedException(String message) : base(message) {}
    }
}
