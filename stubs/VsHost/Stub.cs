// Stand-in for the COM objects that Visual Studio hands to a package (its services and the DTE
// automation objects): a transparent proxy for one interface whose calls are answered by handlers
// named after the member called ("get_FileName", "add_ItemAdded", "GetEnumerator"). A handler gets
// the call's arguments and sets the out and ref ones in place. A member with no handler throws.
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VsHost {
    class Members : Dictionary<string, Func<object[], object>> { }

    class Stub : RealProxy, IRemotingTypeInfo {
        private readonly Type type;
        private readonly Members members;

        private Stub ( Type type, Members members ) : base ( typeof ( MarshalByRefObject ) ) {
            this.type = type;
            this.members = members;
        }

        public static T Of<T> ( Members members ) {
            return ( T ) new Stub ( typeof ( T ), members ).GetTransparentProxy ();
        }

        public override IMessage Invoke ( IMessage msg ) {
            var call = ( IMethodCallMessage ) msg;
            Func<object[], object> member;
            if (!members.TryGetValue ( call.MethodName, out member )) {
                return new ReturnMessage ( new NotImplementedException ( type.Name + "." + call.MethodName + " is not in the stand-in" ), call );
            }
            var args = call.Args;
            var result = member ( args );
            return new ReturnMessage ( result, args, args.Length, call.LogicalCallContext, call );
        }

        // Casts succeed for the interface this object stands for and the ones it derives from.
        public bool CanCastTo ( Type fromType, object o ) {
            return fromType.IsAssignableFrom ( type );
        }

        public string TypeName {
            get { return type.FullName; }
            set { }
        }
    }
}
