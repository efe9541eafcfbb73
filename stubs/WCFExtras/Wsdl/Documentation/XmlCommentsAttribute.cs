// Stand-in for WCFExtras.Wsdl.Documentation.XmlCommentsAttribute (the WCFExtras library is not served
// by any registry). The real attribute copies a service contract's XML documentation comments into
// the exported WSDL through a WSDL export extension; Mono's WsdlExporter calls no such extension on a
// contract (checked), so here it only marks the contract and changes nothing at run time.
using System;

namespace WCFExtras.Wsdl.Documentation
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, AllowMultiple = false)]
    public class XmlCommentsAttribute : Attribute
    {
    }
}
