/*
 * Thrown by the container when a required type has no registration or its concrete type has no
 * public constructor.
 */
using System;

namespace BraneTro.Utils.ioc {
    public class TypeNotRegisteredException : Exception {
        public TypeNotRegisteredException(String message) : base(message) {
        }
    }
}
