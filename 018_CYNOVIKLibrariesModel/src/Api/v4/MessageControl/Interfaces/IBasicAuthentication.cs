/*
 * Contract for turning basic authentication on and supplying its username and password.
 */
using System;

namespace CYNOVIK.Libraries.Model.Api.v4.MessageControl.Interfaces
{
    public interface IBasicAuthentication
    {
        Boolean EnabledBasicAuthentication { get; set; }
        string Username { get; set; }
        string Password { get; set; }
    }
}
