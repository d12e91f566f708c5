using System;
using System.Collections.Generic;
using System.Linq;
using Mongoose.Ews.Server.Processor;
using Ews.Server.Contract;
using SxL.Common;
namespace BRARETIA.SNMPToEWS
{
    /// <summary>
    /// Returns the whole in-memory alarm list rather than the base page whenever that list has
    /// entries.
    /// </summary>
    class MyGetAlarmEventProcessor : MongooseGetAlarmEventsProcessor
    {
        /// <summary>
        /// it overwrites PushDataOntoResponse
        /// </summary>
        /// <param name="response"></param>
        /// <param name="pageOfData"></param>
        /// <param name="moreDataAvailable"></param>
        /// <param name="nextPage"></param>
        /// <param name="isLastPage"></param>
        protected override void PushDataOntoResponse(GetAlarmEventsResponse1 response, List<AlarmEventsType> pageOfData, bool moreDataAvailable, int nextPage, bool isLastPage)
        {
            // The shared alarm list is locked while it is read.
            lock (MyGetUpdatedAlarmEventProcessor.alarmEvents)
            {
                if (MyGetUpdatedAlarmEventProcessor.alarmEvents.Count() > 0)
                {
                    try
                    {
                        // The full list is all there is, so it goes out as the last page. On an
                        // exception the error is only logged.
                        base.PushDataOntoResponse(response, MyGetUpdatedAlarmEventProcessor.alarmEvents, false, nextPage, true);
                    }
                    catch (Exception ex)
                    {

                        Logger.LogError("When get alarms:" + ex.Message);

                    }
                }
                else
                {

                    base.PushDataOntoResponse(response, pageOfData, moreDataAvailable, nextPage, isLastPage);
                }
            }
        }
    }
}
