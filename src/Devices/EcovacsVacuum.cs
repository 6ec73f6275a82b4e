/*
 * Models a robot vacuum as an appliance device. Pushed state messages enter through apply, which
 * uses key to route each message name to a branch that updates private fields; update then
 * recomputes status, status text, command and mode enablement and the detail lines from those
 * fields. User actions such as setStart, setStop, setCommand and setMode build JSON bodies and go
 * out through execute. execute calls the injected send delegate and, when the reply is accepted,
 * feeds the change back through apply, so local state follows without waiting for a push.
 * Mutations are serialized by one lock, and onAlert fires only after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	public class EcovacsVacuum : SOLNOTECApplianceDevice
	{
		public const string cWholeHome = "Whole Home";

		public const string cSuction = "suction";
		public const string cWater = "water";

		public const string cPause = "pause";
		public const string cResume = "resume";
		public const string cDock = "dock";
		public const string cLocate = "locate";

		public const string cOtherError = "Other Error";
		#region fields

		/// <summary>
		/// Guards every state field below. apply, setInfo, setOnline, applyRooms and setProgram
		/// take it, and setStart reads its snapshot under it. Outgoing sends in setStart and
		/// setCommand run outside it.
		/// </summary>
		private readonly object           lockObjc = new object();
		/// <summary>
		/// Maps a shown room name to its room id. Lookups ignore case, so "Bedroom" and "bedroom"
		/// collide and are disambiguated in applyRooms.
		/// </summary>
		private readonly Dictionary<string, string> roomMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // name -> roomId.
		/// <summary>
		/// Keyed by the consumable type string from LifeSpan messages; update renders each entry
		/// into details.
		/// </summary>
		private readonly Dictionary<string, int> consumables = new Dictionary<string, int>(); // type -> remaining percent.

		/// <summary>
		/// Stays null until a Charger message arrives or a cleaning state clears it. update only
		/// tests charging == true, so null reads as not charging.
		/// </summary>
		private bool? charging;
		private string state        = string.Empty;
		private string motion       = string.Empty;
		private string cleanType    = string.Empty;
		private bool   alarm;
		private string workState    = string.Empty;
		private string workSubState = string.Empty;
		private bool   workPaused;
		private int    errCode;

		private int? suction;
		private int? charge;
		private bool ultraHigh;
		/// <summary>
		/// Sticky flag set in update when a running phase is also an ending phase. It is cleared
		/// only by a fresh, non-resume setStart, which lets status read finished after the robot
		/// stops running.
		/// </summary>
		private bool ended;

		/// <summary>
		/// Transport supplied by the owner: it takes a command name and a body and returns the
		/// reply JSON. execute treats a null delegate or a null reply as a failed send.
		/// </summary>
		public Func<string, JToken, JToken> send;

		/// <summary>
		/// Raised with the alert text when apply sees a change to a non-zero error code. It is
		/// invoked outside the lock.
		/// </summary>
		public Action<EcovacsVacuum, string> onAlert;

		private EcovacsRobotInfo       _info;
		private EcovacsModel           _model;
		private int                    _battery;
		#endregion
		#region properties
		/// <summary>
		/// Several codes share one text, which is why the constructor deduplicates the values. A
		/// code missing here becomes the cOtherError alert and "Error N" in statusText.
		/// </summary>
		private static readonly Dictionary<int, string> sErrorCode = new Dictionary<int, string>
		                                             {
			                                             { 101, "Unable To Move" },
			                                             { 102, "Stuck" },
			                                             { 103, "Trapped" },
			                                             { 104, "Trapped In Station" },
														 { 105, "Bumper Stuck" },
														 { 106, "Wheel Stuck" },
														 { 107, "Robot Stuck" },
														 { 108, "Bumper Stuck" },
														 { 109, "Wall Sensor" },
														 { 110, "Uneven Surface" },
														 { 111, "Side Brush Stuck" },
														 { 112, "Side Brush Stuck" },
														 { 113, "Suction Fan Stuck" },
														 { 114, "Suction Fan Stuck" },
														 { 115, "Suction Fan Stuck" },
														 { 116, "Slipping" },
														 { 117, "Drop Sensor Error" },
														 { 118, "Magnetic Field Strong" },
														 { 119, "Blocked Cliff Sensor" },
														 { 120, "Battery Low" },
														 { 121, "Battery Charge Error" },
														 { 125, "Trapped In Station" },
														 { 126, "Trapped In Station" },
														 { 128, "Robot Stuck" },
														 { 129, "Trapped" },
														 { 201, "Laser is Off" },
														 { 202, "Robot Stuck" },
														 { 203, "Robot Stuck" },
														 { 204, "Robot Stuck" },
														 { 208, "Boundary Strip Error" },
														 { 209, "Boundary Strip Error" },
														 { 301, "Robot Stuck" },
														 { 302, "Robot Stuck" },
														 { 303, "Robot Stuck" },
														 { 304, "Robot Stuck" },
														 { 305, "Clean Tray Error" },
														 { 306, "Unable To Move" },
														 { 307, "Robot Stuck" },
														 { 308, "Unable To Move" },
														 { 309, "No Collecting Liquid" },
														 { 310, "No Collecting Liquid" },
														 { 311, "Battery Charge Error" },
														 { 312, "Need Station Reset" },
														 { 314, "Net Tray Error" },
														 { 315, "Net Tray Error" },
														 { 317, "Unable To Leave Station" },
														 { 318, "Clean Tray Error" },
														 { 319, "Dust Box Missing" },
														 { 322, "Cannot Complete Cleaning" },
														 { 323, "Unable To Leave Station" },
														 { 401, "Blockage" },
														 { 402, "Stuck" },
														 { 408, "Wheels Slipping" },
														 { 410, "Wall Sensor" },
														 { 414, "Unreachable Area" },
														 { 415, "Unreachable Area" },
														 { 416, "Tilted" },
														 { 417, "Tilted" },
														 { 418, "Too Steep" }
		                                             };
		/// <summary>
		/// Indexed by the numeric room type when a subset carries no subtype name. roomName accepts
		/// only indexes 1 to 14, so entry 0 is never returned.
		/// </summary>
		private readonly static string[] roomNames =
		{
			"Other Error",           //    0:
			"Living Room",           //    1:
			"Dining Room",           //    2:
			"Bedroom",               //    3:
			"Study",                 //    4:
			"Kitchen",               //    5:
			"Bathroom",              //    6:
			"Storage Room",          //    7:
			"Gym",                   //    8:
			"Lobby",                 //    9:
			"Sun Room",              //   10:
			"Dressing Room",         //   11:
			"Balcony",               //   12:
			"Kids Room",             //   13:
			"Device-Orientated Room" //   14:
		};
		/// <summary>
		/// The private assign overloads are the only setters for these read-only properties. The
		/// overload is chosen by argument type, so an int argument always targets battery.
		/// </summary>
		public              EcovacsRobotInfo info   => _info; private    void assign(EcovacsRobotInfo info)    => _info = info;
		public              EcovacsModel     model  => _model;  private    void assign(EcovacsModel    model)    => _model = model;
		public              int              battery => _battery;  private void assign(int battery) => _battery = battery;

		public int error => errCode;
		#endregion

		#region constructor
		/// <summary>
		/// Looks up the model from info.cls; an unknown model shows that class in Model. The device
		/// starts offline. The water mode is not created here: it is added by the first Water
		/// message that carries a charge value. The final update call makes status and command
		/// flags consistent before any message arrives.
		/// </summary>
		public EcovacsVacuum(EcovacsRobotInfo info)
		{
			assign(info);
			assign(EcovacsModels.find(info.cls));

			ID    = info.did;
			Name  = info.name;
			
			Manufacturer = "Ecovacs";
			Model        = model.name == "Unknown" ? "Unknown (" + info.cls + ")" : model.ToString();
			SerialNumber = info.did;

			applianceType = "Vacuum";

			isAvailable  = false;
			hasStart     = true;
			hasStop      = true;

			programs = new List<string> { cWholeHome };
			program  = cWholeHome;

			// The alerts list holds each distinct table text once, plus cOtherError for codes
			// outside the table.
			alerts = sErrorCode.Values.Distinct().ToList(); alerts.Add(cOtherError);

			commands = new List<SOLNOTECApplianceCommand>
			           {
				           new SOLNOTECApplianceCommand { id = cPause,  name = "Pause"   },
				           new SOLNOTECApplianceCommand { id = cResume, name = "Resume"  },
				           new SOLNOTECApplianceCommand { id = cDock,   name = "Dock"    },
				           new SOLNOTECApplianceCommand { id = cLocate, name = "Locate"  }
			           };

			var suctionChoices = new List<string> { "Quiet", "Strong", "Max" };
			// Max+ is offered only on models with maxPlus; update maps suction value 2 to it.
			if(model.maxPlus) suctionChoices.Add("Max+");

			modes = new List<SOLNOTECApplianceMode>
			        {
				        new SOLNOTECApplianceMode { id = cSuction, name = "Suction", choices = suctionChoices }
			        };

			update();
		}
		#endregion
		#region update info
		public void setInfo(EcovacsRobotInfo fresh)
		{
			onConsole?.Invoke("[Vacuum " + Name + "] update info");
			lock(lockObjc)
			{
				assign(fresh);
				// An empty name in the fresh info keeps the current Name. The stored info is
				// replaced, but update is not run.
				if(fresh.name.Length > 0) Name = fresh.name;
			}
		}
		public void setOnline(bool online)
		{
			onConsole?.Invoke($"[Vacuum {Name}] update online={online}");
			lock(lockObjc)
			{
				isAvailable = online;
				update();
			}
		}
		#endregion
		#region update state
		/// <summary>
		/// Strips a trailing "_V2", then the first listed prefix that is followed by an uppercase
		/// letter. For example, "getCleanInfo_V2" becomes "getCleanInfo", fails the "getCleanInfo"
		/// prefix because nothing follows it, and matches "get" to give "CleanInfo". "getBattery"
		/// gives "Battery". The uppercase check keeps a name like "getaway" whole.
		/// </summary>
		public static string key(string name)
		{
			string k = name ?? string.Empty;
			if(k.EndsWith("_V2", StringComparison.Ordinal)) k = k.Substring(0, k.Length-3);
			foreach(var prefix in new[] { "onChange", "onBatt", "onSucked", "getCleanInfo", "get" })
				if(k.StartsWith(prefix, StringComparison.Ordinal) && k.Length > prefix.Length && char.IsUpper(k[prefix.Length]))
					return k.Substring(prefix.Length);
			return k;
		}

		/// <summary>
		/// Returns whether the ToString snapshot changed. Null data returns false and leaves state
		/// untouched. A parse exception is reported through onException, and the snapshot
		/// comparison still runs afterwards.
		/// </summary>
		public bool apply(string name, JToken data)
		{
			onConsole?.Invoke("[Vacuum " + Name + "] apply " + name + ": "
				+ data?.ToString(Formatting.None));
			if(data == null) return false;

			string alert = null;
			bool changed;
			lock(lockObjc)
			{
				string prev = ToString();

				try
				{
					switch(key(name))
					{
						case "Battery":
							// A missing or non-numeric value keeps the previous battery level.
							assign(EcovacsText.num(data["value"]) ?? battery);
							break;

						case "Charger":
							// A numeric charging field gives true only for 1. Without one, a resp
							// of "slot" means docked and gives true. Otherwise the previous value
							// is kept.
							charging = EcovacsText.num(data["charging"]) is int c ? (c == 1)
							         : EcovacsText.str(data["resp"]) == "slot" ? true : charging;
							break;

						case "CleanInfo":
							state     = EcovacsText.str(data["state"]);
							alarm     = EcovacsText.str(data["alarm"]) == "on";
							motion    = EcovacsText.str(data["cleanState"]?["motion"]);
							var work  = data["cleanState"]?["tWorkGen"] as JObject;
							// Prefers cleanState.tWorkGen.type and falls back to cleanState.type;
							// update reads this value only to choose the verb for an ending phase.
							cleanType = EcovacsText.str(work?["type"] ?? data["cleanState"]?["type"]);
							// An active cleaning state means the robot is off its charger.
							if(state == "clean" || state == "cleaning" || state == "goWash")
								charging = false;
							break;

						case "WorkState":
							workState    = EcovacsText.str(data["work"]?["state"]);
							workSubState = EcovacsText.str(data["subWork"]?["state"]);
							workPaused   = EcovacsText.num(data["paused"]) == 1;
							break;

						case "Suction":
							suction  = EcovacsText.num(data["suct"])  ?? suction;
							break;

						case "Water":
							charge    = EcovacsText.num(data["charge"])   ?? charge;
							ultraHigh = EcovacsText.num(data["ultraHigh"]) == 1;
							// Adds the water mode once, when a charge value is first known. The
							// modes list is replaced rather than mutated.
							if(charge != null && !modes.Any(m => m.id == cWater))
							{
								var choices = new List<string> { "Static", "Wetness", "Warm" };
								// Hot Air is offered only on ultraHigh models and maps to charge
								// 4.
								if(model.ultraHigh) choices.Add("Hot Air");
								modes = modes.Concat(new[]
								{
									new SOLNOTECApplianceMode { id = cWater, name = "Charge", choices = choices }
								}).ToList();
							}
							break;

						case "Error":
							var responses = data["resp"] as JArray;
							int code;

							// When resp is an array, the last entry wins. Otherwise resp is read
							// as a single number, and a missing value gives 0.
							if(responses != null && responses.Count > 0)
								code = EcovacsText.num(responses[responses.Count-1]).GetValueOrDefault();
							else
								code = EcovacsText.num(data["resp"]).GetValueOrDefault(0);

							// Codes of 1000 or above, and code 100, are normalized to 0, which is
							// no error.
							if(code >= 1000 || code == 100)
							{
								code = 0;
							}
							// Alerts fire only on a change of code, so repeats of the same code
							// stay silent. A change to 0 clears the error without an alert.
							if(code != errCode)
							{
								errCode = code;
								if(code != 0)
								{
									alert = sErrorCode.TryGetValue(code, out var e) ? e : cOtherError;

									lastAlert = alert;
									lastAlertTime = DateTime.Now;
								}
							}
							break;

						case "LifeSpan":
							// Non-array data yields no entries. Entries with total 0 are skipped.
							// Example: left 45 and total 60 give 75%. Results are clamped at 0.
							foreach(var item in data as JArray ?? new JArray())
							{
								int left  = EcovacsText.num(item["left"]) ?? 0;
								int total = EcovacsText.num(item["total"])  ?? 0;
								if(total > 0)
									consumables[EcovacsText.str(item["type"])] = Math.Max(0, (int) Math.Round(left * 100.0 / total));
							}
							break;
					}

					// Every message, even one with an unrecognized name, marks the device online
					// and refreshes lastSeen.
					lastSeen    = DateTime.Now;
					isAvailable = true;
					update();
				}
				catch(Exception e)
				{
					onException?.Invoke("Parsing appliance state", e);
				}
				// The snapshot covers status, status text, battery, error code, modes, program,
				// details and availability, so a change to any of them counts.
				changed = ToString() != prev;
			}
			if(alert != null) onAlert?.Invoke(this, alert);
			return changed;
		}
		/// <summary>
		/// Rebuilds the room map from scratch. A name already present gets ": id" appended; for
		/// example, two "Bedroom" rooms with ids 3 and 7 become "Bedroom" and "Bedroom: 7".
		/// Programs are Whole Home followed by the names sorted alphabetically. The selected
		/// program falls back to Whole Home if it disappeared. update is not run.
		/// </summary>
		public void applyRooms(List<Tuple<string, string>> rooms) // room id + name.
		{
			onConsole?.Invoke($"[Vacuum {Name}] applying {rooms.Count} custom rooms");
			lock(lockObjc)
			{
				roomMap.Clear();
				foreach(var r in rooms)
				{
					var n = r.Item2;
					if(roomMap.ContainsKey(n)) n = n + ": " + r.Item1;
					roomMap[n] = r.Item1;
				}
				programs = new List<string> { cWholeHome };
				programs.AddRange(roomMap.Keys.OrderBy(x => x));

				if(!programs.Contains(program))
					program = cWholeHome;
			}
		}
		/// <summary>
		/// A non-empty custom subtype wins. Otherwise roomType, or mid when roomType is absent,
		/// must be between 1 and 14 to index roomNames; any other value gives an empty string.
		/// </summary>
		public static string roomName(JToken subset)
		{
			var name = EcovacsText.str(subset["subtype"]);
			if(name.Length > 0) return name;
			
			int id = EcovacsText.num(subset["roomType"]  ?? subset["mid"]).GetValueOrDefault();
			if(id <= 0  || id >= roomNames.Length) return string.Empty;
			return roomNames[id];
		}

		#endregion
		#region internals
		/// <summary>
		/// Models flagged workState that have a non-empty workState use the work/subWork branch.
		/// All others fall back to the CleanInfo state and motion. Each branch sets hint plus the
		/// paused, running and ending flags.
		/// </summary>
		void update()
		{
			string hint; var paused = false; var running = false; var ending = false;

			// Picks the verb for the ending-phase hint; "14" and any unlisted type both give
			// "Cleaning".
			var cleaning = cleanType == "14" ? "Cleaning"
				: cleanType == "wash" ? "Washing"
				: cleanType == "dry" ? "Drying"
				: "Cleaning";

			if(model.workState && workState.Length > 0)
			{
				if(workPaused)
				{
					paused = true;
					hint = "Paused";
				}
				else if(workSubState == "cleaning" || workSubState == "auto")
				{
					running = true;
					hint = "Cleaning";
				}
				else if(workSubState == "goCharging")
				{
					hint = "Returning";
				}
				else if(workSubState == "goWash")
				{
					hint = "Going to station";
				}
				else if(workSubState == "cleanFinish")
				{
					hint = "Idle";
				}
				else if(workState == "drying")
				{
					// Drying counts as running but ending. This keeps Pause disabled and sets
					// ended, so status becomes finished once drying stops.
					running = ending = true;
					hint = "Cleaning";
				}
				else
				{
					hint = charging == true ? "Charging" : "Idle";
				}
			}
			else if(state == "clean" || state == "goWash")
			{
				if(motion == cPause)
				{
					paused = true;
					hint = "Paused";
				}
				else if(motion == "cleaning")
				{
					running = true;
					hint = "Cleaning";
				}
				else
				{
					// In a clean or goWash state, a motion other than pause or cleaning, including
					// an empty one, is treated as an ending phase.
					running = ending = true;
					hint = state == "goWash" ? "Going to station" : cleaning;
				}
			}
			else if(state == "cleaning")
			{
				running = true;
				hint = "Cleaning";
			}
			else if(charging == true)
			{
				hint = "Charging";
			}
			else if(state == "error")
			{
				hint = "Idle";
			}
			else
			{
				hint = string.Empty;
			}


			// Uses the mapped text, else "Error N" for an unmapped code (999 gives "Error 999"),
			// else "Error" when alarm is on, else nothing.
			var err = errCode != 0 ? sErrorCode.TryGetValue(errCode, out var e) ? e : $"Error {errCode}" : alarm ? "Error" : string.Empty;

			// Priority order is offline, paused, running, finished, unknown (no hint), then idle.
			if(!isAvailable) status = SOLNOTECApplianceStatus.offline;
			else if(paused) status = SOLNOTECApplianceStatus.paused;
			else if(running)
			{
				status = SOLNOTECApplianceStatus.running;
				// ended stays set after running stops, so the next non-running state shows
				// finished until setStart clears it.
				ended |= ending;
			}
			else if(ended) status = SOLNOTECApplianceStatus.finished;
			else if(hint.Length == 0) status = SOLNOTECApplianceStatus.unknown;
			else status = SOLNOTECApplianceStatus.idle;

			// Example: hint "Idle" with err "Stuck" gives "Idle - Stuck". An empty hint gives just
			// "Stuck".
			statusText = err.Length > 0 ? hint.Length > 0 ? hint + " - " + err : err : hint;

			canStart   = isAvailable && status != SOLNOTECApplianceStatus.running;
			canStop    = isAvailable && (status == SOLNOTECApplianceStatus.running || status == SOLNOTECApplianceStatus.paused);
			canControl = isAvailable;

			foreach(var command in commands)
				switch(command.id)
				{
					// Pause is offered only while running in a phase that is not ending.
					case cPause : command.enabled = status == SOLNOTECApplianceStatus.running && !ending; break;
					case cResume: command.enabled = status == SOLNOTECApplianceStatus.paused; break;
					default     : command.enabled = isAvailable; break;
				}

			foreach(var mode in modes)
			{
				// Wire values are 1000 for Quiet, 0 for Strong, 1 for Max and 2 for Max+; setMode
				// uses the same table in reverse. A null or unlisted value shows empty.
				if(mode.id == cSuction) mode.value = suction == 1000 ? "Quiet"
					: suction == 0 ? "Strong" : suction == 1 ? "Max" : suction == 2 ? "Max+"
					: string.Empty;

				if(mode.id == cWater) mode.value = charge == 1 ? "Static" : charge == 2 ? "Wetness" : charge == 3 ? "Warm" : charge == 4 ? "Hot Air" : string.Empty;

				mode.enabled = isAvailable;
			}

			var dets = new List<string>();
			if(battery > 0) dets.Add($"Battery: {battery}%");
			// Shown only once the water mode exists; the ultraHigh flag picks the attachment text.
			if(modes.Any(m => m.id == cWater)) dets.Add("Charger: Attached to " + (ultraHigh ? "Wash Pack" : "Station"));
			foreach(var v in consumables)
				dets.Add($"{(v.Key == "Unit" ? "Roller Brush" : v.Key == "Drive" ? "Wheels Drive" : v.Key == "Station" ? "Station Water Tank" : v.Key)}: {v.Value}%");
			dets.Add("Device Model: " + Model);
			details = dets;
		}

		/// <summary>
		/// State is read under the lock and the send happens outside it. A paused device is resumed
		/// rather than restarted. A program found in roomMap starts a single-room clean with that
		/// room id; otherwise the whole home is cleaned.
		/// </summary>
		public override void setStart()
		{
			onConsole?.Invoke("[Vacuum " + Name + "] setStart with " + program);
			bool paused;
			bool single;
			string room;
			lock(lockObjc)
			{
				paused = status == SOLNOTECApplianceStatus.paused;
				single = roomMap.TryGetValue(program ?? string.Empty, out room);
				if(!paused) ended = false;
			}

			if(paused) { setCommand(cResume); return; }

			// cleanV2 models wrap the job in a tWorkGen object, using type "1" for the whole home
			// or "14" with the room id. Older models put the fields on the "clean" body itself.
			if(model.cleanV2)
			{
				var work = !single ? new JObject { ["type"] = "1" }
								   : new JObject { ["type"] = "14"
									             , ["value"] = room
												 };
				execute("onWorkClean_V2", new JObject { ["benum"] = "0"
									    , ["tWorkGen"] = work });
				
			}
			else if(single)
			{
				execute("clean", new JObject { ["benum"]    = "0"
					                    , ["type"]     = "14"
									    , ["tWorkGen"] = room
									    , ["operate"]  = 1 });
			}
			else
			{
				execute("clean", new JObject { ["benum"] = "0"
									    , ["type"]  = "1" });
			}
		}

		public override void setStop()
		{
			onConsole?.Invoke("[Vacuum " + Name + "] setStop");
			// setModelCommand chooses between the V2 and older command formats.
			setModelCommand("stop"); // Stop
		}
		public override void setProgram(string name)
		{
			onConsole?.Invoke("[Vacuum " + Name + "] setProgram" + name);
			lock(lockObjc)
			{
				// Unknown names are ignored, but update still runs.
				if(programs.Contains(name))
					program = name;
				update();
			}
		}
		public override void setCommand(string id)
		{
			onConsole?.Invoke("[Vacuum " + Name + "] setCommand " + id);
			switch(id)
			{
				case cPause  : setModelCommand(cPause); break; // Pause
				case cResume : setModelCommand(cResume); break; // Resume
				// Docking always uses the V2 operation, whatever the model's cleanV2 flag. A
				// "slot" reply is accepted by execute.
				case cDock : execute("onWorkOperates_V2", new JObject {["benum"] = "9"}); break;

				case cLocate : execute("onLocate", new JObject { ["operate"] = 1
											   , ["Speed"]   = 30 }); break;
			}
		}

		public override void setMode(string id, string choice)
		{
			onConsole?.Invoke("[Vacuum " + Name + "] setMode " + id + ": " + choice);

			if(id == cSuction)
			{
				// -1 marks an unknown choice, for which nothing is sent.
				int suct = choice == "Quiet" ? 1000
				           : choice == "Strong" ? 0
						   : choice == "Max" ? 1
						   : choice == "Max+" ? 2
						   : -1;
				if(suct >= 0)
					execute("onPushSuct", new JObject { ["suct"]  = suct });
			}
			else if(id == cWater)
			{
				// An unlisted choice maps to 0 and is not sent.
				int level = choice == "Static" ? 1
						   : choice == "Wetness" ? 2
						   : choice == "Warm" ? 3
						   : choice == "Hot Air" ? 4
						   : 0;
				if(level > 0) // can't turn off charge.
					execute("onPlateCharge", new JObject {["charge"] = level});
			}
		}
		/// <summary>
		/// Older models send "clean" with the command as benum. V2 models send resume with an empty
		/// tWorkGen, and every other command with a tWorkGen whose type is an empty string.
		/// </summary>
		private void setModelCommand(string command)
		{
			if(!model.cleanV2) { execute("clean", new JObject { ["benum"] = command }); return; }

			if(command == cResume)
			{
				execute("onWorkClean_V2", new JObject { ["benum"]    = command
					                                  , ["tWorkGen"] = new JObject() });
				return;
			}

			execute("onWorkClean_V2", new JObject { ["benum"]    = command
				                                  , ["tWorkGen"] = new JObject { ["type"] = string.Empty }});
		}
		/// <summary>
		/// A null reply is logged and changes nothing. Any non-empty resp other than "ok" is
		/// rejected, except "slot" for onWorkOperates_V2; an empty resp counts as accepted. On
		/// acceptance the change is echoed into apply. The onPushSuct body already carries "suct".
		/// The onPlateCharge echo passes the current ultraHigh so the Water branch does not reset
		/// it. A "slot" reply marks the robot as charging.
		/// </summary>
		void execute(string id, JObject body)
		{
			onConsole?.Invoke("[Vacuum " + Name + "] apply " + id);

			var result = send?.Invoke(id, body);
			var resp   = EcovacsText.str(result?["resp"]);
			if(result == null) { onConsole?.Invoke("[Vacuum " + Name + "] apply '" + id + "' failed"); return; }
			if(resp.Length > 0 && resp != "ok")
				if(!(id == "onWorkOperates_V2" && resp == "slot"))
				{
					onConsole?.Invoke("[Vacuum " + Name + "] apply '" + id + "' received '" + resp + ")");
					return;
				}


			if(id == "onPushSuct") apply("Suction", body);
			else if(id == "onPlateCharge")
				apply("Water",     new JObject { ["charge"]    = body["charge"]
                                               , ["ultraHigh"] = ultraHigh ? 1 : 0
                                               });
			else if(id == "onWorkOperates_V2" && EcovacsText.str(result["resp"]) == "slot")
				apply("Charger",   new JObject { ["charging"]  = 1 });
		}
		#endregion

		/// <summary>
		/// apply also uses this text as its change-detection snapshot, so anything added or removed
		/// here changes what apply reports as a change.
		/// </summary>
		public override string ToString()
		{
			return $@"{Name}
  status: {status} => {statusText}
  battery: {battery} ({errCode})
  suction: {string.Join(", ", modes.Select(m => m.ToString()))}
  cleaning: {program}
  details: {string.Join(", ", details)}
  online: {isAvailable}";
		}
	}
}
