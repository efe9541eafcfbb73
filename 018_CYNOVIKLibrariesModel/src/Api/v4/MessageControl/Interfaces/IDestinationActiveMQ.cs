/*
 * Defines the ActiveMQ destination kinds and the ActiveMQ destination contract. Beyond the shared
 * encoding and body, that contract carries a connection string, a destination name and the
 * destination's kind.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Api.v4.MessageControl;

namespace CYNOVIK.Libraries.Model.Api.v4.MessageControl.Interfaces
{
    /// <summary>
    /// Queue is 0, so an unset kind means a queue.
    /// </summary>
    public enum ActiveMqDestinationType
    {
        Queue = 0,
        Topic = 1,
        TemporaryQueue = 2,
        TemporaryTopic = 3
    }


    public interface IDestinationActiveMq : IDestinationBase
    {
        String ConnectionString { get; set; }

        string Destination { get; set; }
 
        ActiveMqDestinationType DestinationType { get; set; }
  
    }
}
