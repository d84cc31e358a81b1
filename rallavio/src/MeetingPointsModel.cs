/*
 * Defines a meeting point record and a result wrapper for lists of them. MeetingPointsResult can
 * be rebuilt from a stored MeetingPointsResultModel, whose result string holds the list as JSON.
 */
using System;
using System.Collections.Generic;
using rallavio.data.model;
using Newtonsoft.Json;
using SQLite;

namespace rallavio
{
    public class MeetingPointsModel
    {
        public string name { get; set; }
        public int event_id { get; set; }
        public int id { get; set; }
        public string image_url { get; set; }
        public Location location { get; set; }

        public bool is_virtual { get; set; }
        public DateTime room_open_utc { get; set; }
        public DateTime room_end_utc { get; set; }

        public MeetingPointsModel()
        {
        }
    }

    public class MeetingPointsResult : ResultResponse<MeetingPointsModel>
    {
        public MeetingPointsResult()
        {
        }

        /// <summary>
        /// Only Result is set here, by parsing the stored JSON string into a list of meeting
        /// points.
        /// </summary>
        public MeetingPointsResult(MeetingPointsResultModel DbData)
        {
            Result = JsonConvert.DeserializeObject<List<MeetingPointsModel>>(DbData.result);
        }
    }
}
