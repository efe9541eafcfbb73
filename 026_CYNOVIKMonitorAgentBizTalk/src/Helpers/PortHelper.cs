/*
 * Turns BizTalk administration objects (receive locations, send ports, pipelines and encryption
 * certificates) into name/value PropertyObject entries, and converts tracking settings between a
 * boolean model and the TrackingTypes flag set. None of the configuration methods builds or
 * returns a list. Each one appends entries to the list the caller passes in, so the caller owns
 * that list and decides whether to reuse or clear it between objects. Receive-location and
 * send-port reporting both hand certificate details to one private helper, so certificate entries
 * look the same for either kind of port. ParseTracking fills a boolean tracking model from a
 * comma-separated string, and GetTrackingTypes folds such a model into combined flags.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using log4net;
using Microsoft.BizTalk.ExplorerOM;
using Pipeline = Microsoft.BizTalk.ExplorerOM.Pipeline;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    /// <summary>
    /// Stateless static helpers: no fields are kept, so calls can come in any order and share
    /// nothing but the list argument they are given.
    /// </summary>
    class PortHelper
    {
        /// <summary>
        /// Builds a flag set by OR-ing one TrackingTypes member for each true boolean on the model,
        /// so it is the reverse of ParseTracking's string-to-boolean step.
        /// </summary>
        internal static TrackingTypes GetTrackingTypes(Models.Tracking t)
        {
            // Starts from the empty flag set, so a model with every boolean false returns 0 (no
            // tracking).
            TrackingTypes trackingTypes = 0;
            // Each check is independent and only adds a flag. For example, AfterReceivePipeline
            // and TrackPropertiesAfterReceivePipeline both true gives exactly those two flags
            // combined, whatever order the checks run in.
            if (t.AfterReceivePipeline)
            {
                trackingTypes = trackingTypes | TrackingTypes.AfterReceivePipeline;
            }
            if (t.BeforeReceivePipeline)
            {
                trackingTypes = trackingTypes | TrackingTypes.BeforeReceivePipeline;
            }
            if (t.AfterSendPipeline)
            {
                trackingTypes = trackingTypes | TrackingTypes.AfterSendPipeline;
            }
            if (t.BeforeSendPipeline)
            {
                trackingTypes = trackingTypes | TrackingTypes.BeforeSendPipeline;
            }
            if (t.TrackPropertiesAfterReceivePipeline)
            {
                trackingTypes = trackingTypes | TrackingTypes.TrackPropertiesAfterReceivePipeline;
            }
            if (t.TrackPropertiesBeforeReceivePipeline)
            {
                trackingTypes = trackingTypes | TrackingTypes.TrackPropertiesBeforeReceivePipeline;
            }
            if (t.TrackPropertiesAfterSendPipeline)
            {
                trackingTypes = trackingTypes | TrackingTypes.TrackPropertiesAfterSendPipeline;
            }
            if (t.TrackPropertiesBeforeSendPipeline)
            {
                trackingTypes = trackingTypes | TrackingTypes.TrackPropertiesBeforeSendPipeline;
            }
            return trackingTypes;
        }

        /// <summary>
        /// Appends a receive location's settings to detailedInformation: the four certificate
        /// entries first when a certificate is set, then eleven fixed entries. The list grows by 11
        /// or 15 items.
        /// </summary>
        internal static void GetReceiveLocationConfiguration(ReceiveLocation rl,
            List<PropertyObject> detailedInformation)
        {

            // With no encryption certificate configured, the certificate entries are left out
            // rather than added with empty values.
            if (rl.EncryptionCert != null)
            {
                GetEncryptionCertConfiguration(rl.EncryptionCert, detailedInformation);
            }

            // Enum.GetName returns null when the value is not a single defined Fragmentation
            // member, so Value can be null here.
            detailedInformation.Add(new PropertyObject
            {
                Name = "Fragment messages",
                Value = Enum.GetName(typeof (Fragmentation), rl.FragmentMessages)
            });
            // Booleans and dates are stored through ToString, so consumers receive text rather
            // than typed values and must parse them back if needed.
            detailedInformation.Add(new PropertyObject
            {
                Name = "Is primary",
                Value = rl.IsPrimary.ToString()
            });
            detailedInformation.Add(new PropertyObject
            {
                Name = "Public address",
                Value = rl.PublicAddress
            });
            // CustomData and PublicAddress are copied as they are and may be null or empty; no
            // default is substituted.
            detailedInformation.Add(new PropertyObject
            {
                Name = "Custom data",
                Value = rl.CustomData
            });
            // Each enabled flag is emitted next to its date or time, so a reader can tell a
            // meaningful date from one that is set but switched off.
            detailedInformation.Add(new PropertyObject
            {
                Name = "Start date enabled",
                Value = rl.StartDateEnabled.ToString()
            });
            detailedInformation.Add(new PropertyObject
            {
                Name = "Start date",
                Value = rl.StartDate.ToString()
            });
            detailedInformation.Add(new PropertyObject
            {
                Name = "End date enabled",
                Value = rl.EndDateEnabled.ToString()
            });
            detailedInformation.Add(new PropertyObject
            {
                Name = "End date",
                Value = rl.EndDate.ToString()
            });
            // The service window flag comes before FromTime and ToTime, which only matter when the
            // window is enabled.
            detailedInformation.Add(new PropertyObject
            {
                Name = "Service window enabled",
                Value = rl.ServiceWindowEnabled.ToString()
            });
            detailedInformation.Add(new PropertyObject
            {
                Name = "From time",
                Value = rl.FromTime.ToString()
            });
            detailedInformation.Add(new PropertyObject
            {
                Name = "To time",
                Value = rl.ToTime.ToString()
            });
        }

        /// <summary>
        /// Appends five entries describing one pipeline. Each entry name carries a suffix built
        /// from the pipeline type, so receive and send pipelines added to the same list stay
        /// distinguishable.
        /// </summary>
        internal static void GetPipeLineConfiguration(Pipeline bizTalkPipeline,
            List<PropertyObject> details)
        {
            // A null pipeline adds nothing, so callers can pass an unassigned pipeline without
            // checking first.
            if (bizTalkPipeline == null)
                return;
            // Builds the suffix from the enum member name plus "Pipeline". For a Receive type this
            // yields "ReceivePipeline", which then appears in every entry name below.
            string pipelineType = $"{Enum.GetName(typeof (PipelineType), bizTalkPipeline.Type)}Pipeline";

            details.Add(new PropertyObject
            {
                Name = $"Full name {pipelineType}",
                Value = bizTalkPipeline.FullName
            });
            details.Add(new PropertyObject
            {
                Name = $"Description{pipelineType}",
                Value = bizTalkPipeline.Description
            });
            // Tracking is a flags value, so ToString gives the comma-separated member names, the
            // same form ParseTracking splits.
            details.Add(new PropertyObject
            {
                Name = $"Tracking flags{pipelineType}",
                Value = bizTalkPipeline.Tracking.ToString()
            });
            // Both the name and the value of this entry are built from the type suffix.
            details.Add(new PropertyObject
            {
                Name = $"Type{pipelineType}",
                Value = pipelineType
            });
            // BtsAssembly is dereferenced without a null check, so the pipeline must belong to an
            // assembly when this method is called.
            details.Add(new PropertyObject
            {
                Name = $"BizTalk assembly{pipelineType}",
                Value = bizTalkPipeline.BtsAssembly.Name
            });
        }

        /// <summary>
        /// Private helper shared by the receive-location and send-port methods. It always adds
        /// exactly four certificate entries, in a fixed order.
        /// </summary>
        static void GetEncryptionCertConfiguration(CertificateInfo encryptionCert,
            List<PropertyObject> detailedInformation)
        {
            // The callers check for null before calling, so this helper does not check
            // encryptionCert itself.
            detailedInformation.Add(new PropertyObject
            {
                Name = "EncryptionCert.ShortName)",
                Value = encryptionCert.ShortName
            });
            detailedInformation.Add(new PropertyObject
            {
                Name = "EncryptionCert.LongName)",
                Value = encryptionCert.LongName
            });
            detailedInformation.Add(new PropertyObject
            {
                Name = "EncryptionCert.ThumbPrint)",
                Value = encryptionCert.ThumbPrint
            });
            // The usage type goes through Enum.GetName, which yields null for a value that is not
            // a defined CertUsageType member.
            detailedInformation.Add(new PropertyObject
            {
                Name = "EncryptionCert.UsageType)",
                Value = Enum.GetName(typeof (CertUsageType), encryptionCert.UsageType)
            });
        }

        /// <summary>
        /// Appends a send port's settings in a fixed order: filter and custom data, then
        /// certificate, inbound transforms, outbound transforms, primary transport, priority and
        /// routing, secondary transport, and finally status and stop-on-failure. Optional parts
        /// that are null add nothing.
        /// </summary>
        internal static void GetSendPortConfiguration(SendPort sp,
            List<PropertyObject> detailedInformation)
        {
            // The filter is copied as raw text; no parsing is done here.
            detailedInformation.Add(new PropertyObject
            {
                Name = "Filter",
                Value = sp.Filter
            });
            detailedInformation.Add(new PropertyObject
            {
                Name = "Custom data",
                Value = sp.CustomData
            });

            // Same certificate block as for receive locations, placed after the two leading
            // entries.
            if (sp.EncryptionCert != null)
            {
                GetEncryptionCertConfiguration(sp.EncryptionCert, detailedInformation);
            }

            // Each transform adds 2 entries, plus 6 for each schema it has. A transform with both
            // schemas adds 14, so two such transforms add 28 entries.
            if (sp.InboundTransforms != null)
            {
                // Entry names carry no index, so several transforms produce repeated names such as
                // InboundTransform.FullName. Consumers must rely on list order to tell them apart.
                foreach (var o in sp.InboundTransforms)
                {
                    // Items that are not Transform objects are skipped silently through the
                    // as-cast, not treated as an error.
                    var transform = o as Transform;
                    if (transform != null)
                    {
                        detailedInformation.Add(new PropertyObject
                        {
                            Name = "InboundTransform.FullName",
                            Value = transform.FullName
                        });
                        detailedInformation.Add(new PropertyObject
                        {
                            Name = "InboundTransform.Description",
                            Value = transform.Description
                        });
                        // Source and target schemas are checked separately, so a transform missing
                        // either one still reports the other.
                        if (transform.SourceSchema != null)
                        {
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.SourceSchema.FullName",
                                Value = transform.SourceSchema.FullName
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.SourceSchema.Description",
                                Value = transform.SourceSchema.Description
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.SourceSchema.TargetNameSpace",
                                Value = transform.SourceSchema.TargetNameSpace
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.SourceSchema.RootName",
                                Value = transform.SourceSchema.RootName
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.SourceSchema.SchemaType",
                                Value = Enum.GetName(typeof (SchemaType), transform.SourceSchema.Type)
                            });
                            // XmlContent holds the full schema text, so this single entry can be
                            // much larger than the rest.
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.SourceSchema.XmlContent",
                                Value = transform.SourceSchema.XmlContent
                            });
                        }
                        if (transform.TargetSchema != null)
                        {
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.TargetSchema.FullName",
                                Value = transform.TargetSchema.FullName
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.TargetSchema.Description",
                                Value = transform.TargetSchema.Description
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.TargetSchema.TargetNameSpace",
                                Value = transform.TargetSchema.TargetNameSpace
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.TargetSchema.RootName",
                                Value = transform.TargetSchema.RootName
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.TargetSchema.SchemaType",
                                Value = Enum.GetName(typeof (SchemaType), transform.TargetSchema.Type)
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "InboundTransform.TargetSchema.XmlContent",
                                Value = transform.TargetSchema.XmlContent
                            });
                        }
                    }
                }
            }

            // Mirrors the inbound block with the Outbound prefix; any change to one block should
            // be matched in the other to keep the entry sets parallel.
            if (sp.OutboundTransforms != null)
            {
                foreach (var o in sp.OutboundTransforms)
                {
                    var transform = o as Transform;
                    if (transform != null)
                    {
                        detailedInformation.Add(new PropertyObject
                        {
                            Name = "OutboundTransform.FullName",
                            Value = transform.FullName
                        });
                        detailedInformation.Add(new PropertyObject
                        {
                            Name = "OutboundTransform.Description",
                            Value = transform.Description
                        });
                        if (transform.SourceSchema != null)
                        {
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.SourceSchema.FullName",
                                Value = transform.SourceSchema.FullName
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.SourceSchema.Description",
                                Value = transform.SourceSchema.Description
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.SourceSchema.TargetNameSpace",
                                Value = transform.SourceSchema.TargetNameSpace
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.SourceSchema.RootName",
                                Value = transform.SourceSchema.RootName
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.SourceSchema.SchemaType",
                                Value = Enum.GetName(typeof (SchemaType), transform.SourceSchema.Type)
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.SourceSchema.XmlContent",
                                Value = transform.SourceSchema.XmlContent
                            });
                        }
                        if (transform.TargetSchema != null)
                        {
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.TargetSchema.FullName",
                                Value = transform.TargetSchema.FullName
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.TargetSchema.Description",
                                Value = transform.TargetSchema.Description
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.TargetSchema.TargetNameSpace",
                                Value = transform.TargetSchema.TargetNameSpace
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.TargetSchema.RootName",
                                Value = transform.TargetSchema.RootName
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.TargetSchema.SchemaType",
                                Value = Enum.GetName(typeof (SchemaType), transform.TargetSchema.Type)
                            });
                            detailedInformation.Add(new PropertyObject
                            {
                                Name = "OutboundTransform.TargetSchema.XmlContent",
                                Value = transform.TargetSchema.XmlContent
                            });
                        }
                    }
                }
            }

            // Without a primary transport, none of its eleven possible entries are added, and the
            // list goes straight on to Priority.
            if (sp.PrimaryTransport != null)
            {
                detailedInformation.Add(new PropertyObject
                {
                    Name = "PrimaryTransport.Address",
                    Value = sp.PrimaryTransport.Address
                });
                // The delivery notification is stored by enum member name here, and is null when
                // the value is not a defined member.
                detailedInformation.Add(new PropertyObject
                {
                    Name = "PrimaryTransport.NotificationType",
                    Value = Enum.GetName(typeof (NotificationTypes), sp.PrimaryTransport.DeliveryNotification)
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "PrimaryTransport.FromTime",
                    Value = sp.PrimaryTransport.FromTime.ToString()
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "PrimaryTransport.ToTime",
                    Value = sp.PrimaryTransport.ToTime.ToString()
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "PrimaryTransport.Primary",
                    Value = sp.PrimaryTransport.Primary.ToString()
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "PrimaryTransport.RetryCount",
                    Value = sp.PrimaryTransport.RetryCount.ToString()
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "PrimaryTransport.RetryInterval",
                    Value = sp.PrimaryTransport.RetryInterval.ToString()
                });
                // Adds the send handler's name and default flag only when a handler is assigned,
                // so this block contributes 9 or 11 entries.
                if (sp.PrimaryTransport.SendHandler != null)
                {
                    detailedInformation.Add(new PropertyObject
                    {
                        Name = "PrimaryTransport.SendHandler.Name",
                        Value = sp.PrimaryTransport.SendHandler.Name
                    });
                    detailedInformation.Add(new PropertyObject
                    {
                        Name = "PrimaryTransport.SendHandler.IsDefault",
                        Value = sp.PrimaryTransport.SendHandler.IsDefault.ToString()
                    });
                }
                detailedInformation.Add(new PropertyObject
                {
                    Name = "PrimaryTransport.ServiceWindowEnabled",
                    Value = sp.PrimaryTransport.ServiceWindowEnabled.ToString()
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "PrimaryTransport.TransportTypeData",
                    Value = sp.PrimaryTransport.TransportTypeData
                });
            }

            // Priority and route-failed-message are always present, whatever the transports are.
            detailedInformation.Add(new PropertyObject
            {
                Name = "Priority",
                Value = sp.Priority.ToString()
            });
            detailedInformation.Add(new PropertyObject
            {
                Name = "Route failed message",
                Value = sp.RouteFailedMessage.ToString()
            });
            // The secondary transport block adds 10 to 12 entries depending on transport type and
            // send handler.
            if (sp.SecondaryTransport != null)
            {
                // Transport type name and its data are reported only together, and only when a
                // transport type is set.
                if (sp.SecondaryTransport.TransportType != null)
                {
                    detailedInformation.Add(new PropertyObject
                    {
                        Name = "SecondaryTransport.TransportType.Name",
                        Value = sp.SecondaryTransport.TransportType.Name
                    });
                    detailedInformation.Add(new PropertyObject
                    {
                        Name = "SecondaryTransport.TransportTypeData",
                        Value = sp.SecondaryTransport.TransportTypeData
                    });
                }
                detailedInformation.Add(new PropertyObject
                {
                    Name = "SecondaryTransport.Address",
                    Value = sp.SecondaryTransport.Address
                });
                // Unlike the primary block, this value goes through ToString, so it is never null;
                // a combined value shows as its comma-separated names.
                detailedInformation.Add(new PropertyObject
                {
                    Name = "SecondaryTransport.DeliveryNotification",
                    Value = sp.SecondaryTransport.DeliveryNotification.ToString()
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "SecondaryTransport.FromTime",
                    Value = sp.SecondaryTransport.FromTime.ToString()
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "SecondaryTransport.ToTime",
                    Value = sp.SecondaryTransport.ToTime.ToString()
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "SecondaryTransport.OrderedDelivery",
                    Value = sp.SecondaryTransport.OrderedDelivery.ToString()
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "SecondaryTransport.Primary",
                    Value = sp.SecondaryTransport.Primary.ToString()
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "SecondaryTransport.RetryCount",
                    Value = sp.SecondaryTransport.RetryCount.ToString()
                });
                detailedInformation.Add(new PropertyObject
                {
                    Name = "SecondaryTransport.RetryInterval",
                    Value = sp.SecondaryTransport.RetryInterval.ToString()
                });
                // Only the handler name is reported for the secondary transport.
                if (sp.SecondaryTransport.SendHandler != null)
                {
                    detailedInformation.Add(new PropertyObject
                    {
                        Name = "SecondaryTransport.SendHandler.Name",
                        Value = sp.SecondaryTransport.SendHandler.Name
                    });
                }
                detailedInformation.Add(new PropertyObject
                {
                    Name = "SecondaryTransport.ServiceWindowEnabled",
                    Value = sp.SecondaryTransport.ServiceWindowEnabled.ToString()
                });
            }
            // Reads the port's Status through PortStatus member names, so an undefined value gives
            // a null Value.
            detailedInformation.Add(new PropertyObject
            {
                Name = "Send pipeline data",
                Value = Enum.GetName(typeof (PortStatus), sp.Status)
            });
            detailedInformation.Add(new PropertyObject
            {
                Name = "Stop sending on failure",
                Value = sp.StopSendingOnFailure.ToString()
            });
        }

        /// <summary>
        /// Sets booleans on an existing tracking model from a comma-separated list of option names,
        /// for example "BeforeSendPipeline, AfterSendPipeline".
        /// </summary>
        internal static void ParseTracking(string input, ref Tracking tracking)
        {
            // Null or empty input leaves the model unchanged.
            if (string.IsNullOrEmpty(input))
            {
                return;
            }
            // "0" means no tracking, so it returns before splitting and leaves every flag as it
            // was.
            if (input.Equals("0")) //no tracking
            {
                return;
            }

            // Splitting on commas alone leaves surrounding spaces, which Trim removes below, so
            // both "A,B" and "A, B" work.
            var trackingString = input.Split(',');
            foreach (var trackingoption in trackingString)
            {
                // Matching is exact and case-sensitive. Unknown tokens are ignored, a repeated
                // token just sets the same flag again, and flags are only ever set to true, never
                // cleared. For example, " AfterReceivePipeline,Foo" sets only
                // AfterReceivePipeline.
                switch (trackingoption.Trim())
                {
                    case "BeforeSendPipeline":
                        tracking.BeforeSendPipeline = true;
                        break;
                    case "AfterSendPipeline":
                        tracking.AfterSendPipeline = true;
                        break;
                    case "BeforeReceivePipeline":
                        tracking.BeforeReceivePipeline = true;
                        break;
                    case "AfterReceivePipeline":
                        tracking.AfterReceivePipeline = true;
                        break;
                    case "TrackPropertiesBeforeSendPipeline":
                        tracking.TrackPropertiesBeforeSendPipeline = true;
                        break;
                    case "TrackPropertiesAfterSendPipeline":
                        tracking.TrackPropertiesAfterSendPipeline = true;
                        break;
                    case "TrackPropertiesBeforeReceivePipeline":
                        tracking.TrackPropertiesBeforeReceivePipeline = true;
                        break;
                    case "TrackPropertiesAfterReceivePipeline":
                        tracking.TrackPropertiesAfterReceivePipeline = true;
                        break;
                }
            }
        }
    }
}
