/*
 * Describes one BizTalk service whose numeric Type is an orchestration, receive port or send port
 * code from BizTalkCategories. It turns that Type into a display label, a display name and a
 * combined category code. GetCategory takes one of the main instance-state codes and returns the
 * per-service code for this Type. For example, Active (10) with Type 4 gives 43. NewName, when it
 * holds text, takes the place of Name in GetName.
 */
using Microsoft.BizTalk.ExplorerOM;
using System;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class BizTalkService
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string NewName { get; set; }
        public int ApplicationId { get; set; }
        public int Type { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Gets the name of the type.
        /// </summary>
        /// <returns></returns>
        public string GetServiceTypeName()
        {
            // Types other than 4, 20 and 1 fall through to the number itself, so Type 12 returns
            // the string "12" rather than a label.
            if (Type == BizTalkCategories.Orchestration)
                return "Orchestration"; 
            else if (Type == BizTalkCategories.ReceivePort)
                return "Receive Port";
            else if (Type == BizTalkCategories.SendPort)
                return "Send Port"; 
            else return Type.ToString();  
        }

        /// <summary>
        /// Gets the name of the service.
        /// </summary>
        /// <param name="categoryName">Name of the category.</param>
        /// <returns></returns>
        public string GetName(string categoryName)
        {
            // NewName wins only if it holds a non-whitespace character. For example, NewName "  ",
            // Name "Orders" and category "Suspended" give "Orders - Suspended". A null Name gives
            // " - Suspended".
            if (!string.IsNullOrWhiteSpace(NewName))
                return $"{NewName} - {categoryName}";
            else return $"{Name} - {categoryName}";
        }

        /// <summary>
        /// Gets the category.
        /// </summary>
        /// <param name="mainCategory">The main category.</param>
        /// <returns></returns>
        public int GetCategory(int mainCategory)
        {
            // Each branch first checks the main state and then the service type. For example,
            // mainCategory 10 with Type 20 returns ReceivePort_Active, 23. The handled states are
            // 6, 7, 8, 10 and 11.
            if (mainCategory == BizTalkCategories.SuspendedInstanceResumable)
            {
                if (Type == BizTalkCategories.Orchestration)
                    return BizTalkCategories.Orchestration_SuspendedInstanceResumable;
                else if (Type == BizTalkCategories.ReceivePort)
                    return BizTalkCategories.ReceivePort_SuspendedInstanceResumable;
                else if (Type == BizTalkCategories.SendPort)
                    return BizTalkCategories.SendPort_SuspendedInstanceResumable;
            }
            else if (mainCategory == BizTalkCategories.SuspendedInstanceNotResumable)
            {
                if (Type == BizTalkCategories.Orchestration)
                    return BizTalkCategories.Orchestration_SuspendedInstanceNotResumable;
                else if (Type == BizTalkCategories.ReceivePort)
                    return BizTalkCategories.ReceivePort_SuspendedInstanceNotResumable;
                else if (Type == BizTalkCategories.SendPort)
                    return BizTalkCategories.SendPort_SuspendedInstanceNotResumable;
            }
            else if (mainCategory == BizTalkCategories.Active)
            {
                if (Type == BizTalkCategories.Orchestration)
                    return BizTalkCategories.Orchestration_Active;
                else if (Type == BizTalkCategories.ReceivePort)
                    return BizTalkCategories.ReceivePort_Active;
                else if (Type == BizTalkCategories.SendPort)
                    return BizTalkCategories.SendPort_Active;
            }
            else if (mainCategory == BizTalkCategories.Scheduled)
            {
                if (Type == BizTalkCategories.Orchestration)
                    return BizTalkCategories.Orchestration_Scheduled;
                else if (Type == BizTalkCategories.ReceivePort)
                    return BizTalkCategories.ReceivePort_Scheduled;
                else if (Type == BizTalkCategories.SendPort)
                    return BizTalkCategories.SendPort_Scheduled;
            }
            else if(mainCategory == BizTalkCategories.ReadyToRun)
            {
                if (Type == BizTalkCategories.Orchestration)
                    return BizTalkCategories.Orchestration_ReadyToRun;
                else if (Type == BizTalkCategories.ReceivePort)
                    return BizTalkCategories.ReceivePort_ReadyToRun;
                else if (Type == BizTalkCategories.SendPort)
                    return BizTalkCategories.SendPort_ReadyToRun;
            }
            // Reached when the state is not handled or Type is none of 1, 4 or 20, such as
            // Dehydrated (9) or Type 12. The result is 0, which no BizTalkCategories member uses.
            return 0;
        }
    }
}
