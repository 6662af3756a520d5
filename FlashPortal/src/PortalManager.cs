/*
 * Bridges a Skylanders-style portal (a USB HID portal or an Xbox portal found by XboxSpyroManager)
 * to ConnectionManager, sending status, battery, tag and write results as text messages. Three
 * timers drive it: a one-second connection timer looks for a portal and reports when it goes away,
 * a 10 ms update timer pumps I/O between the portal and SpyroAPI and advances the tag state
 * machine, and a two-minute timer reports battery level. mPortal holds whichever portal is active,
 * and mConnected, mPortalStatusConnected and mLastPortalStatusConnected are shared between the
 * timer callbacks. Connect should run soon after GetInstance, before the first connection tick,
 * because that tick uses mXboxControllerManager and mPortal.
 */
using System;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows.Forms;

using SpyroPortal;
using SpyroLibrary;


namespace FlashPortal
{
    //handle the connection with a xbox controller - read all static data such as to get tagid
    public class PortalManager
    {

        //constant data
        private const int IO_BUFFER_SIZE = 33;
        /// <summary>
        /// Number of portal slots scanned for tag presence on each update tick, slots 0 to 15.
        /// </summary>
        private const int TAG_COUNT = 16;
        private const int CONNECTION_TIMER_INTERVAL = 1000; //ms
        private const int UPDATE_TIMER_INTERVAL = 10; //ms
        /// <summary>
        /// 2 * 60 * 1000 = 120000 ms, so the battery level is sent every two minutes.
        /// </summary>
        private const int BATTERY_TIMER_INTERVAL = 2 * 60 * 1000; //min * sec * ms


        //singleton
        static PortalManager mUniqueInstance;

        //members
        bool mLastPortalStatusConnected;
        /// <summary>
        /// Heartbeat flag: UpdatePortal sets it to true on every tick that sees a connected portal,
        /// and UpdateConnectionStatus copies it into mLastPortalStatusConnected and then clears it,
        /// so a missed heartbeat between two connection ticks shows up as a lost portal.
        /// </summary>
        bool mPortalStatusConnected;

        /// <summary>
        /// True once SetConnectionInfo has run. While it is true, UpdateConnectionStatus stops
        /// searching for a portal.
        /// </summary>
        bool mConnected;
        System.Timers.Timer mConnectionTimer;

        XboxSpyroManager mXboxControllerManager; //used to detect a xbox portal

        HIDPortal mHIDPortal = new HIDPortal();
        /// <summary>
        /// The active portal, either mHIDPortal or the XboxSpyroPortal passed to OnPortalPlugged.
        /// Reads, writes and Connected checks all go through this reference.
        /// </summary>
        IPortalController mPortal;

        System.Timers.Timer mPortalUpdateTimer;


        /// <summary>
        /// Time of the previous update tick. The first delta is measured from when this object was
        /// created.
        /// </summary>
        DateTime mLastTime = System.DateTime.Now;

        SpyroAPI mSpyroAPI = new SpyroAPI();


        //singleton accessor
        private PortalManager()
        {
            // AutoReset is on, but UpdatePortal turns this timer off while it works and back on at
            // the end, so ticks never overlap. SetConnectionInfo is what first enables it.
            mPortalUpdateTimer = new System.Timers.Timer(UPDATE_TIMER_INTERVAL);
            mPortalUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnUpdateTimerTick);
            mPortalUpdateTimer.AutoReset = true;

            // Started at once, so UpdateConnectionStatus first runs one second after construction.
            mConnectionTimer = new System.Timers.Timer(CONNECTION_TIMER_INTERVAL);
            mConnectionTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnConnectionTimerTick);
            mConnectionTimer.AutoReset = true;
            mConnectionTimer.Start();

            mPortalBatteryTimer = new System.Timers.Timer(BATTERY_TIMER_INTERVAL);
            mPortalBatteryTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnBatteryTimerTick);
            mPortalBatteryTimer.AutoReset = true;
            mPortalBatteryTimer.Start();
        }

        /// <summary>
        /// Creates the single instance lazily on the first call, which also starts the connection
        /// and battery timers.
        /// </summary>
        public static PortalManager GetInstance()
        {
            if (mUniqueInstance == null) 
            {
                mUniqueInstance = new PortalManager();
            }

            return mUniqueInstance; 
        }

        public void Connect()
        {

            // The plug and unplug callbacks may run from inside PollPortalConnection, setting
            // mPortal and mConnected before the HID fallback below is checked.
            mXboxControllerManager = new XboxSpyroManager(OnPortalPlugged, OnPortalUnplugged);//setup a connection with

            mXboxControllerManager.PollPortalConnection();




            //copied from portalUI

            if (!mConnected)
            {
                // Falls back to the HID portal only when polling did not report an Xbox portal.
                // mPortal is then assigned either way before the Connected check below reads it.
                mHIDPortal.Connect();
                mPortal = mHIDPortal;
            }

            if (mPortal.Connected)
                SetConnectionInfo();


            // Leaves the tag state machine idle, so writes and magic-moment requests are accepted
            // until a tag is queried.
            mTagState = TagState.IDLE;
        }

        //main

        public void GetActiveTags()
        {
           // mLastToyID stays 0 until SendMagicData has read a tag, so "S:0" is sent before any
           // tag has loaded.
           ConnectionManager.GetInstance().SendData("S:" + mLastToyID.ToString());
        }


        public void RequestMagicMoment()
        {
            // Ignored while a load or write is running, because SendMagicData reads tag fields
            // that may not be loaded yet.
            if (mTagState == TagState.IDLE)
                SendMagicData();
        }


        public void RequestIsToyPresent()
        {
        }


        public void SetPortalColor(byte R, byte G, byte B)
        {
            if (!mPortal.Connected)
            {
                ConnectionManager.GetInstance().SendData("Portal error: Portal not connected");
                return;
            }

            System.Drawing.Color c = System.Drawing.Color.FromArgb(R, G, B);

            // Only the colour is passed to SpyroAPI here. It reaches the portal through the Write
            // call in UpdatePortal.
            mSpyroAPI.SetColor(c);
        }

        public void WriteHeroPoints(byte aHeroPoints)
        {
            if (!mPortal.Connected)
            {
                ConnectionManager.GetInstance().SendData("Portal error: Portal not connected");
                return;
            }
            //avoid writing before tag state has been read
            if (mTagState != TagState.IDLE)
            {
                ConnectionManager.GetInstance().SendData("Write error: Cannot write before all tag data is loaded");
                return;
            }

            // Widens the byte through a two-byte little-endian buffer. On a little-endian machine,
            // 7 gives 7.
            UInt32 points = BitConverter.ToUInt16(new byte[2] { aHeroPoints, 0 }, 0);
            mSpyroAPI.Tag_SetHeroPoints(points);
            // Only sets the value in SpyroAPI. UpdateTagState then saves it through the WRITE and
            // WRITECOMPLETE states and sends "Write Complete".
            mTagState = TagState.WRITE;

        }

        public void WriteExperience(int aExperience)
        {
            if (!mPortal.Connected)
            {
                ConnectionManager.GetInstance().SendData("Portal error: Portal not connected");
                return;
            }

            //avoid writing before taga tata has been read

            if (mTagState != TagState.IDLE)
            {
                ConnectionManager.GetInstance().SendData("Write error: Cannot write before all tag data is loaded");
                return;
            }

            // A negative argument wraps around when cast to uint, for example -1 becomes
            // 4294967295.
            mSpyroAPI.Tag_SetExperience((uint)aExperience);
            mTagState = TagState.WRITE;
        }


        public void SendPortalStatus()
        {
            if (mPortal.Connected)
                ConnectionManager.GetInstance().SendData("Portal Connected:1.9.0");
            else
                ConnectionManager.GetInstance().SendData("Portal not connected:1.9.0");
        }

        private void OnPortalPlugged(XboxSpyroPortal aPortal)
        {
            mPortal = aPortal;
            SetConnectionInfo();
        }

        private void OnPortalUnplugged(XboxSpyroPortal unused)
        {
            // Clears mConnected, so the next connection tick searches again, first for an Xbox
            // portal and then for the HID portal.
            mPortal.Connected = false;
            mConnected = false;
            ConnectionManager.GetInstance().SendData("Portal Disconnected:1.9.0");
        }

        private void OnConnectionTimerTick(Object source, ElapsedEventArgs e)
        {
            UpdateConnectionStatus();
        }

        private void UpdateConnectionStatus()
        {
            // Turned off during the poll so that a slow search does not stack up overlapping
            // ticks. It is turned back on at the end.
            mConnectionTimer.Enabled = false;

            if (!mConnected)
            {
                mXboxControllerManager.PollPortalConnection();

                // PollPortalConnection may have just replaced mPortal through OnPortalPlugged, so
                // this checks the newest portal.
                if (!mPortal.Connected)//if not dedicated portal conencted
                {

                    mHIDPortal.Connect();
                    if (mHIDPortal.Connected)
                    {
                        mPortal = mHIDPortal;
                        SetConnectionInfo();
                       
                    }
                }
            }

    
                // Example: an update tick set the heartbeat to true, so the last status becomes
                // true and no disconnect is reported. If no update tick ran during the last
                // second, the last status is false while mConnected is still true, and the branch
                // below reports the disconnect.
                mLastPortalStatusConnected = mPortalStatusConnected;
                mPortalStatusConnected = false; //reset then check if connection is made
            
 
            if (mLastPortalStatusConnected == false && mConnected == true) //if it was connected before but is not anymore
            {
                ConnectionManager.GetInstance().SendData("Portal Disconnected:1.9.0");
                mLastPortalStatusConnected = false;
                mConnected = false;
            }

            GC.Collect(GC.MaxGeneration);//fix memory leak
            mConnectionTimer.Enabled = true;
        }

        /// <summary>
        /// Announces the connection and sets all three flags to true, so the next connection tick
        /// does not count this as a missed heartbeat. It also starts the update timer that runs the
        /// portal.
        /// </summary>
        private void SetConnectionInfo()
        {
            ConnectionManager.GetInstance().SendData("Portal Connected:1.9.0");
            mPortal.Connected = true;
            mLastPortalStatusConnected = true;
            mPortalStatusConnected = true;
            mConnected = true;

            mPortalUpdateTimer.Enabled = true;

            
        }

        //called every few minutes to send battery level
        private void OnBatteryTimerTick(Object source, ElapsedEventArgs e)
        {
              // Runs on its timer from construction onward and uses mPortal, so it expects Connect
              // to have assigned a portal by then.
              SendBatteryLevel();
        }

        private void SendBatteryLevel()
        {
            if (mPortal.Connected)
            {
                float batteryLevel = mSpyroAPI.GetBattery();
                // Truncates, not rounds: a level of 0.876 is sent as 87.
                int batteryToSend = (int)(batteryLevel * 100);
                ConnectionManager.GetInstance().SendData("BATTERY:" + batteryToSend.ToString());
            }
        }

        private void OnUpdateTimerTick(Object source, ElapsedEventArgs e)
        {
            UpdatePortal();
        }

        /// <summary>
        /// Runs one I/O cycle per tick: it advances the tag logic, drains every pending input
        /// packet into SpyroAPI, writes at most one output packet, and then advances SpyroAPI's
        /// clock.
        /// </summary>
        private void UpdatePortal()
        {
            // When the portal is gone, the timer stays off until SetConnectionInfo turns it back
            // on. The heartbeat is then not refreshed, so UpdateConnectionStatus reports the
            // disconnect.
            if (mPortal.Connected)
            {

                mPortalUpdateTimer.Enabled = false;

                //get timestep between last update



                TimeSpan ts = DateTime.Now-mLastTime;
                mLastTime = DateTime.Now;
                mPortalStatusConnected = true;


                if (mSpyroAPI.GetConnectionState() == true) //do portal logic stuff (lights, motors,audio)
                {
                
                  
                 

                  
                    //if this is the first connection send battery level and turn antenna on
                    if (mSpyroAPI.IsAntennaEnabled() == false)
                    {
                        // The antenna is opened, and the battery level sent, only on the first
                        // tick where it is found closed after SpyroAPI reports a connection.
                        mSpyroAPI.OpenAntenna(true);
                        SendBatteryLevel(); 

                    }
                    mSpyroAPI.Tickle();
                   

                    //note if tag removed presence does not change to 2 = REMOVED
                    for (UInt32 slot = 0; slot < TAG_COUNT; slot++)
                    {
                        // Each slot is checked in order. Tag logic runs for every present slot,
                        // and a "Tag removed" message is sent on every tick that reports a
                        // removal.
                        SpyroPresence presence = mSpyroAPI.GetPresence(slot);
                        
                        if (presence == SpyroPresence.PRESENCE_QUERY)
                        {
                            //start taglogic -called once load has completed
                            mTagState = TagState.LOADHEADER;
                            // Restarts the load state machine even if a load or write was in
                            // progress. The break leaves later slots for the next tick.
                            mSpyroAPI.GetTag(slot);
                            break; //only care about the latest tag - this should not overwrite the existing tag

                        }
                        else if (presence == SpyroPresence.PRESENCE_PRESENT)
                        {

                            // Advances the load or write state by at most one step per tick. A
                            // step that is not ready yet is tried again 10 ms later.
                            UpdateTagState();
                            mSpyroAPI.Tag_Update();
                        }
                        else if (presence == SpyroPresence.PRESENCE_REMOVED)
                        {
                            ConnectionManager.GetInstance().SendData("Tag removed");
                            
                        }
                    }
                }


                //spyro logic - sends all data packets as needed ( 20 times a secondd) - even if no tags were placed on the portal

                byte[] spyroData;
                // Drains every read that is waiting before writing, so SpyroAPI sees all the
                // latest portal responses before it builds the next command.
                do
                {

                    mPortal.Read();
                    spyroData = mPortal.GetNextRead();

                    if(spyroData!=null)    
                        mSpyroAPI.Read(spyroData, (UInt32)spyroData.Length);

                }
                while ( spyroData != null);


                
                //Write
                byte[] buffer = new byte[IO_BUFFER_SIZE];
                // SpyroAPI fills at most IO_BUFFER_SIZE (33) bytes and returns the count. A count
                // of 0 means nothing is sent on this tick.
                UInt32 length = mSpyroAPI.Write(buffer, IO_BUFFER_SIZE);

                if (length > 0) 
                mPortal.Write(buffer, (int)length);//should only occur whenhardware is ready


                //update clock@ inside update

                mSpyroAPI.Update( (float)ts.TotalSeconds );

                // Turned back on only after a full cycle, so the next tick starts 10 ms after this
                // one ends.
                mPortalUpdateTimer.Enabled = true;
            }
            else
            {
                mPortalUpdateTimer.Enabled = false;
            }

        }

        /// <summary>
        /// Returns the driver version, then the header block, then the info block, for whichever
        /// tag SpyroAPI currently holds.
        /// </summary>
        public string ReadAllInfo()
        {
            return GetDriverVersion() + "\r\n" 
                + ReadHeader()
                +"\r\n"
                + ReadInfo();
        }

        private string GetDriverVersion()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

            // Uses the assembly version of this program, not a version reported by the portal.
            string outstring = "Portal Driver Version : " + assembly.GetName().Version.ToString();
            return outstring;
        }

        /// <summary>
        /// Reads only from SpyroAPI's cached tag. Values are only meaningful after the header load
        /// state has completed.
        /// </summary>
        public string ReadHeader()
        {
           
            //get serial number and keep it
            UInt32 serialTemp = mSpyroAPI.Tag_GetSerial();
            string serial = serialTemp.ToString();

            //Get toy type
            UInt32 toyTypeTemp = mSpyroAPI.Tag_GetToyType();
            string toyType = toyTypeTemp.ToString();

            string tradingCardID = ReadTradingCardId();


            UInt32 subTypeTemp = mSpyroAPI.Tag_GetSubType();

            string subType = subTypeTemp.ToString();
            string yearType = mSpyroAPI.GetYearItemCode().ToString();
            string lightCore = mSpyroAPI.IsLightCore().ToString();


            //decide how to send back data
            string outstring = "Header\r\n";
            outstring += "----------------------\r\n";
            outstring += "SerialNumber : " + serial + "\r\n";
            outstring += "ToyType : " + toyType + "\r\n";
            outstring += "TradingCardId : " + tradingCardID + "\r\n";
            outstring += "Subtype Code : " + subType + "\r\n";
            outstring += "LightCore : " + lightCore + "\r\n";
            outstring += "YearCode : " + yearType + "\r\n";

            return outstring;
        }

        /// <summary>
        /// Like ReadHeader, it formats cached values from SpyroAPI and does no portal I/O itself.
        /// </summary>
        public string ReadInfo()
        {

            UInt32 experienceTemp = mSpyroAPI.Tag_GetExperience();
            string experience = experienceTemp.ToString();

            UInt32 moneyTemp = mSpyroAPI.Tag_GetMoney();
            string Money = moneyTemp.ToString();

            UInt32 platformTemp = mSpyroAPI.Tag_GetPlatform();
            string platformUse = platformTemp.ToString();

            UInt32 hatTemp = mSpyroAPI.Tag_GetHat();
            string hat = hatTemp.ToString();

            //decode name
            string name = mSpyroAPI.Tag_GetName().ToString();

            //get generic data
            string heroPoints = mSpyroAPI.Tag_GetHeroPoints().ToString();


            string outstring = "Info\r\n";
            outstring += "-------------------\r\n";
            outstring += "Experience : " + experience + "\r\n";
            outstring += "Money : " + Money + "\r\n";
            outstring += "PlatformUse : " + platformUse + "\r\n";
            outstring += "Hat : " + hat + "\r\n";
            outstring += "Name : " + name + "\r\n";
            outstring += "HeroPoints : " + heroPoints + "\r\n";

            return outstring;
        }

        /// <summary>
        /// Joins the two 32-bit halves into one 64-bit number with BitConverter. On a little-endian
        /// machine, high = 1 and low = 2 give 2^32 * 2 + 1 = 8589934593, so the value called high
        /// ends up in the low 32 bits.
        /// </summary>
        private unsafe string ReadTradingCardId()
        {
           ulong tradingCardID = 0;
            //this is created each time for a low uzage command - This is needed for Force Bind

            uint cardIDHighBytes, cardIDLowBytes;
           

            // Passes the addresses of stack locals, which is why the method is unsafe. Both halves
            // are written by the call before they are read.
            mSpyroAPI.Tag_GetTradingCardID(&cardIDHighBytes, &cardIDLowBytes);
            byte[] highBytes = BitConverter.GetBytes(cardIDHighBytes);
            byte[] lowBytes = BitConverter.GetBytes(cardIDLowBytes);
            byte[] cardIDBytes = new byte[8];
            Buffer.BlockCopy(highBytes, 0, cardIDBytes, 0, 4);//copy first 4 bytes
            Buffer.BlockCopy(lowBytes, 0, cardIDBytes, 4, 4);//copy second 4 bytes
            tradingCardID = BitConverter.ToUInt64(cardIDBytes, 0);


            return tradingCardID.ToString();
        }

        public string ReadHeroPoints()
        {
            return mSpyroAPI.Tag_GetHeroPoints().ToString();
        }




        //tag setup logic
        enum TagState { LOADHEADER, LOADMAGICMOMENT, LOADREMAININGDATA, LOADREGION2, WAITALLTAG, LOADCOMPLETE, WRITE, WRITECOMPLETE, IDLE };
        /// <summary>
        /// Current step of the tag load and write sequence. It is shared between the public request
        /// methods and UpdateTagState on the update timer.
        /// </summary>
        TagState mTagState;
        System.Timers.Timer mPortalBatteryTimer;//sends battery status to Plugin

        /// <summary>
        /// Toy type of the last tag that sent magic data. GetActiveTags reports it.
        /// </summary>
        uint mLastToyID; 

        /// <summary>
        /// Load path: LOADHEADER, LOADMAGICMOMENT, LOADREMAININGDATA, WAITALLTAG, LOADCOMPLETE,
        /// IDLE. Write path: WRITE, WRITECOMPLETE, IDLE. Each load step calls SpyroAPI only when
        /// the save state is READY or needs a magic moment, and advances only if the state is READY
        /// after the call. Otherwise the same step is tried again on the next tick.
        /// </summary>
        private void UpdateTagState()
        {
            switch (mTagState)
            {
                case TagState.LOADHEADER:
                    if (mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_READY ||
                        mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_LOAD_NEED_MAGIC_MOMENT)
                    {
                        mSpyroAPI.Tag_Load_Header();
                        if (mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_READY)
                            mTagState = TagState.LOADMAGICMOMENT;
                    }
                    break;
                case TagState.LOADMAGICMOMENT:
                    if (mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_READY ||
                        mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_LOAD_NEED_MAGIC_MOMENT)
                    {
                        mSpyroAPI.Tag_Load_MagicMoment();
                        if (mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_READY)
                        {
                            // Sends the MAGIC message as soon as the magic-moment data is ready,
                            // before the rest of the tag has loaded.
                            SendMagicData();
                            mTagState = TagState.LOADREMAININGDATA;
                        }
                    }
                    break;
                case TagState.LOADREMAININGDATA:
                    if (mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_READY ||
                       mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_LOAD_NEED_MAGIC_MOMENT)
                    {
                        mSpyroAPI.Tag_Load_RemainingData();
                        if (mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_READY)
                            mTagState = TagState.WAITALLTAG;
                    }
                    
                    break;
                // No shown code sets this state, so it is never reached here.
                case TagState.LOADREGION2:
                    //will need this at some point - disabled for now 
                    break;
                case TagState.WAITALLTAG:
                    // Calls the save step again on every tick until SpyroAPI reports READY.
                    mSpyroAPI.Tag_Save_Data();
                    if (mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_READY)
                        mTagState = TagState.LOADCOMPLETE;
                    break;
                case TagState.LOADCOMPLETE:
                    if (mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_READY)
                    {
                        ConnectionManager.GetInstance().SendData("Loading Complete");
                        mTagState = TagState.IDLE;
                    }
                    break;

                case TagState.WRITE:
                    mSpyroAPI.Tag_Save_Data();
                    // Moves on as soon as the save is neither busy nor blank. WRITECOMPLETE then
                    // waits for READY before sending the reply.
                    if (mSpyroAPI.Tag_GetState() != SpyroSaveState.SAVESTATE_BUSY&&
                        mSpyroAPI.Tag_GetState() != SpyroSaveState.SAVESTATE_BLANK)
                        mTagState = TagState.WRITECOMPLETE;
                    break;
                case TagState.WRITECOMPLETE:
                    if (mSpyroAPI.Tag_GetState() == SpyroSaveState.SAVESTATE_READY)
                    {
                        mTagState = TagState.IDLE;
                        ConnectionManager.GetInstance().SendData("Write Complete");
                    }
                    break;
                case TagState.IDLE:
                    break;
                default:
                    break;

            }
        }

        /// <summary>
        /// Sends "MAGIC:" followed by nine colon-separated fields: toy type, trading card id,
        /// experience, money, platform bits, hat, year code, light core and subtype. It also
        /// records the toy type in mLastToyID.
        /// </summary>
        private unsafe void SendMagicData()
        {

            //get tradingcardId
            ulong tradingCardID = 0;
            uint cardIDHighBytes, cardIDLowBytes;

            mSpyroAPI.Tag_GetTradingCardID(&cardIDHighBytes, &cardIDLowBytes);
            byte[] highBytes = BitConverter.GetBytes(cardIDHighBytes);
            byte[] lowBytes = BitConverter.GetBytes(cardIDLowBytes);
            byte[] cardIDBytes = new byte[8];
            Buffer.BlockCopy(highBytes, 0, cardIDBytes, 0, 4);//copy first 4 bytes
            Buffer.BlockCopy(lowBytes, 0, cardIDBytes, 4, 4);//copy second 4 bytes
            // Joins the halves in the same way as ReadTradingCardId, so both messages report the
            // same id.
            tradingCardID = BitConverter.ToUInt64(cardIDBytes, 0);

            mLastToyID = mSpyroAPI.Tag_GetToyType();

            //get platform flags
            int platform = (int)mSpyroAPI.Tag_GetPlatform();
            string platformString = "";
            // Writes the low 8 bits of the platform value, most significant bit first. For
            // example, 5 becomes "00000101". Any bits above bit 7 are ignored.
            for (int i = 0; i < 8; i++)
            {
                if ((platform & 0x80) > 0)
                    platformString += "1";
                else
                    platformString += "0";
                platform <<= 1;
            }


            //send message
            ConnectionManager.GetInstance().SendData(String.Format("MAGIC:{0}:{1}:{2}:{3}:{4}:{5}:{6}:{7}:{8}",
                mLastToyID.ToString(),
                tradingCardID.ToString(),
                mSpyroAPI.Tag_GetExperience().ToString(),
                mSpyroAPI.Tag_GetMoney().ToString(),
                platformString,
                mSpyroAPI.Tag_GetHat().ToString(),
                mSpyroAPI.GetYearItemCode().ToString(),
                mSpyroAPI.IsLightCore().ToString(),
                mSpyroAPI.Tag_GetSubType().ToString()
                ));
        }
    }
}
