/*
 * Manages rooms: listing them per branch, saving changes to one room, and finding rooms free for a
 * service at a given time. SaveRoom deserializes the room, stamps the caller's name, runs add,
 * edit or delete, writes an activity log and then broadcasts a ClearCacheCommand tagged "room"
 * through EventsController. GetAvailableRooms combines three data layers, the branch's rooms, the
 * service's assigned rooms and duration, and that day's schedules, and drops rooms whose bookings
 * overlap the requested slot.
 */
using AutoMapper;
using BelneRa.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPA_API.Dtos;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SPA_API.Controllers
{
    public class RoomController : Controller
    {
        private readonly IMapper _mapper;
        private readonly IRoomDataAccess daRoom;
        private readonly IServiceDataAccess daService;
        private readonly IScheduleDataAccess daSchedule;

        public RoomController(IRoomDataAccess _daRoom,
                              IServiceDataAccess daService,
                              IScheduleDataAccess daSchedule,
                              IMapper mapper)
        {
            this.daRoom = _daRoom;
            this._mapper = mapper;
            this.daService = daService;
            this.daSchedule = daSchedule;
        }

        [HttpGet]
        [Authorize]
        [Route("api/GetRoomList")]
        public async Task<IActionResult> GetRoomList(string BranchId, bool includeInactive)
        {
            try
            {
                // Returns full room objects and lets the caller decide whether inactive rooms are
                // included.
                var dt = await daRoom.GetRooms(BranchId, includeInactive);
                return this.Ok(dt);
            }
            catch (Exception e)
            {
                return this.BadRequest(new FunctionResponse
                {
                    status = "error",
                    result = e.Message
                });
            }
        }

        [HttpGet]
        [Authorize]
        [Route("api/GetRooms")]
        public async Task<IActionResult> GetRooms(string BranchId)
        {
            try
            {
                var dt = await daRoom.GetRooms(BranchId, false);
                // Always excludes inactive rooms and maps the result with AutoMapper to an array
                // of IdNameDtos<string>.
                return this.Ok(_mapper.Map<IdNameDtos<string>[]>(dt));
            }
            catch (Exception e)
            {
                return this.BadRequest(new FunctionResponse
                {
                    status = "error",
                    result = e.Message
                });
            }
        }

        [HttpPost]
        [Authorize]
        [Route("api/SaveRoom")]
        public async Task<IActionResult> SaveRoom([FromBody] Object param)
        {
            try
            {
                List<SpaAudit> audits = null;
                JObject obj = param as JObject;
                JToken data = obj.GetValue("data");
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;

                var mode = obj.GetValue("mode").ToString();

                var room = JsonConvert.DeserializeObject<Room>(data.ToString(), settings);

                var user = new ConnectingUser { user = this.User.Identity.Name };
                if (user == null)
                {
                    return this.BadRequest(new FunctionResponse { status = "error", result = "Authorization Failed" });
                }
                //User details from Token
                room.UserId = user.user;
                if (mode == "add")
                {
                    await daRoom.SaveRoom(room);

                }
                else if (mode == "edit")
                {
                    // The stored room, keyed by ROOMNO, is read before UpdateRoom so GetAudits
                    // compares old values with incoming ones.
                    var oldData = await daRoom.GetRoom(room.ROOMNO);
                    audits = daRoom.GetAudits(oldData, room, "");

                    await daRoom.UpdateRoom(room);

                }
                else if (mode == "delete")
                {
                    await daRoom.DeleteRoom(room);
                }
                // Logged for every mode value; audits stay null unless editing. The label is
                // DESCRIPTION with ROOMNO in parentheses, e.g. "Massage A(R01)".
                await daRoom.SetUserActivityLog(user.user, mode, "Room Master", room.DESCRIPTION + "(" + room.ROOMNO + ")", room, audits);
                // Sent only after the write and the log succeed; the call is not awaited, so the
                // response is returned without waiting for it to finish.
                EventsController.NotifyClientsAsync(new Notification<ClearCacheCommand>(NotificationType.Command, new ClearCacheCommand("clear-cache", "room")), null);
                return this.Ok(new FunctionResponse { status = "ok" });
            }
            catch (Exception e)
            {
                return this.BadRequest(new FunctionResponse
                {
                    status = "error",
                    result = e.Message
                });
            }
        }

        [HttpPost]
        [Authorize]
        [Route("api/getAvailableRooms")]
        public async Task<ActionResult> GetAvailableRooms([FromBody] GetAvailableRoomsRequest request)
        {
            try
            {
                // Retrieve all rooms using room data access
                var allRooms = await daRoom.GetRooms(request.branchId, false);
                // GetService supplies both the room ids the service may use and TIMEDURATION_MIN,
                // which sets the slot length; the join below keeps each branch room whose ROOMNO
                // equals one of those ids.
                var service = await this.daService.GetService(request.serviceId);
                // Keep only the rooms assigned to the service
                var rooms = allRooms.Join(service.rooms,
                    x => x.ROOMNO,
                    y => y.id,
                    (x, y) => x);

                // Retrieve schedules using schedule data access
                var parameters = JObject.FromObject(new { FDate = request.appDate, TDate = request.appDate, outletId = request.branchId });
                // FDate and TDate are both appDate, so only that day's schedules for the branch
                // are fetched.
                var schedules = await daSchedule.GetSchedules(parameters);

                // A schedule can hold several service bookings; flattening them gives one list of
                // appointments to test against every room.
                var apps = schedules.SelectMany(x => x.multipleServiceList);

                // Only the time of day of appTime is used, parsed by Convert.ToDateTime with the
                // current culture; the day comes from appDate. E.g. "10:00" with a 60 minute
                // service gives the slot 10:00 to 11:00.
                var startTime = Convert.ToDateTime(request.appTime).TimeOfDay;
                // The filter below treats slots as half-open: a booking 11:00 to 12:00 leaves
                // 10:00 to 11:00 free because 11:00 < 11:00 is false, while 10:30 to 10:45 blocks
                // it.
                var endTime = startTime.Add(TimeSpan.FromMinutes(service.TIMEDURATION_MIN));

                // Check for conflicts and filter out unavailable rooms
                var availableRooms = rooms.Where(room =>
                    !apps.Any(appt =>
                        appt.ROOM.ROOMNO == room.ROOMNO
                        && appt.StartTime < endTime
                        && appt.EndTime > startTime
                    ));

                // Return the result
                return this.Ok(availableRooms);
            }
            catch (Exception ex)
            {
                // Handle any exceptions and return an error response
                return this.BadRequest(new FunctionResponse
                {
                    status = "error",
                    result = ex.Message
                });
            }
        }
    }

    /// <summary>
    /// Body of getAvailableRooms: appDate picks the day, appTime the start time, serviceId the
    /// service whose rooms and duration apply.
    /// </summary>
    public record GetAvailableRoomsRequest(string branchId, int serviceId, DateTime appDate, string appTime);
}
