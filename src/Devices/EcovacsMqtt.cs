/*
 * Pairs a TLS TCP transport with an MQTT client under a lock, rebuilds the pair on each Link, and
 * relays broker events to the public callbacks. Topics recorded by watch survive relinks, and
 * onBrokerReady resubscribes every one of them. After a close, a timer relinks the same transport
 * unless the object is disposed, the broker refused, or the transport has since been replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;
namespace SOLNOTEC.Devices
{
    public class EcovacsMqtt:IDisposable
    {
        SOLNOTECTcp tcp;
        SOLNOTECMqtt mqtt;
        SOLNOTECTimer relinkTimer;
        readonly object sync=new object();
        readonly List<string> topics=new List<string>();
        volatile bool disposed;
        public Action<string> onConsole;
        public Action<string,Exception> onException;
        public Action<bool> onReady;
        public Action<string,string,JToken> onEvent;
        public Action<string> onRefused;
        bool refused;
        string linkHost=string.Empty;
        int linkPort=443;
        public bool isReady{get{return mqtt?.isReady??false;}}
        public bool wasRefused{get{return refused;}}
        void setRefused(bool b)
        {
            refused=b;
        }
        public void watch(EcovacsRobotInfo r)
        {
            // The topic is built from the robot's did, cls and resource, and a topic already
            // listed is not added again. When the client is not ready, the subscription waits for
            // onBrokerReady.
            string topic=ae.kw(92545363)+r.did+ae.kw(92545440)+r.cls+ae.kw(92545440)+r.resource+ae.kw(92545464);
            lock(sync){if(!topics.Contains(topic))topics.Add(topic);}
            if(isReady)mqtt?.Subscribe(topic,0);
        }
        /// <summary>
        /// Detaches the old pair under the lock but disposes it only after the lock is released.
        /// Returns false once disposed, otherwise the result of the new transport's Link. The
        /// client id joins uid and deviceId, and the credentials are uid and token.
        /// </summary>
        public bool Link(string host,int port,EcovacsSession s)
        {
            onConsole?.Invoke(string.Format(ae.kw(92545457),host,port));
            Action stale;
            SOLNOTECTcp t;
            lock(sync)
            {
                if(disposed)return false;
                stale=detach();
                setRefused(false);
                linkHost=host;linkPort=port;
                t=new SOLNOTECTcp();
                t.useTls=true;t.tlsHost=host;
                t.autoReconnect=false;t.reconnectDelay=60;t.connectTimeout=10;
                t.onConsole=onConsole;t.onException=onException;
                SOLNOTECMqtt m=new SOLNOTECMqtt();
                m.clientId=s.uid+ae.kw(92545424)+s.deviceId;
                m.username=s.uid;m.password=s.token;
                m.keepAlive=60;
                m.onConsole=onConsole;m.onException=onException;
                m.onReady=()=>onBrokerReady(m);
                m.onMessage=onBrokerMessage;
                m.onRefused=why=>onBrokerRefused(why);
                m.onClosed=why=>onBrokerClosed(t);
                m.LinkTransport(data=>t.Transmit(data),()=>t.Disconnect());
                t.onConnected=m.transportOpened;
                t.onRx=m.transportReceived;
                t.onDisconnected=()=>m.transportClosed();
                tcp=t;
                mqtt=m;
            }
            stale.Invoke();
            return t.Link(host,port,false);
        }
        void onBrokerReady(SOLNOTECMqtt m)
        {
            onConsole?.Invoke(ae.kw(92545504));
            List<string> subs;
            // The list is copied under the lock so Subscribe runs without holding it while watch
            // may add topics.
            lock(sync){subs=topics.ToList();}
            foreach(var topic in subs)m.Subscribe(topic,0);
            onReady?.Invoke(true);
        }
        void onBrokerMessage(string topic,string json)
        {
            onConsole?.Invoke(ae.kw(92545480)+topic+ae.kw(92538156)+json);
            try
            {
                string[] parts=topic.Split(new char[]{'/'});
                // Only topics with at least four segments and the expected second segment,
                // carrying a JSON object, are passed on; parts[3] and parts[2] go to onEvent in that
                // order.
                if(parts.Length<4||parts[1]!=ae.kw(92545583)||string.IsNullOrEmpty(json)||json[0]!='{')return;
                JObject j=JObject.Parse(json);
                // Takes the value nested under both keys if present, else the outer value, else
                // the whole object.
                JToken body=j[ae.kw(92541679)]?[ae.kw(92542714)]??j[ae.kw(92541679)]??j;
                onEvent?.Invoke(parts[3],parts[2],body);
            }
            catch(Exception err){onException?.Invoke(ae.kw(92545573),err);}
        }
        void onBrokerRefused(string why)
        {
            onConsole?.Invoke(ae.kw(92545547)+why);
            // Only these two reasons set the refused flag, which blocks relinks until the next
            // Link clears it. Other reasons are only logged.
            if(why!=ae.kw(92545646)&&why!=ae.kw(92545649))return;
            setRefused(true);onRefused?.Invoke(why);
        }
        void onBrokerClosed(SOLNOTECTcp closed)
        {
            onConsole?.Invoke(ae.kw(92545626));
            ThreadPool.QueueUserWorkItem(_=>onReady?.Invoke(false));
            lock(sync)
            {
                // A close from a transport that no longer matches tcp schedules nothing, so
                // replaced pairs stay quiet.
                if(disposed||wasRefused||!ReferenceEquals(closed,tcp))return;
                relinkTimer?.Dispose();
                relinkTimer=new SOLNOTECTimer(()=>
                {
                    // The conditions are checked again when the timer fires, and the relink is
                    // also skipped if the client became ready meanwhile.
                    lock(sync){if(disposed||wasRefused||!ReferenceEquals(closed,tcp)||isReady)return;}
                    closed.Link(linkHost,linkPort,false);
                },60d,false,false);
            }
        }
        Action detach()
        {
            relinkTimer?.Dispose();relinkTimer=null;
            var staleMqtt=mqtt;var staleTcp=tcp;
            mqtt=null;tcp=null;
            // The returned action disposes the old objects once the caller is outside the lock. A
            // second call finds null fields and disposes nothing.
            if(staleMqtt!=null)staleMqtt.onClosed=null;
            return()=>
            {
                staleMqtt?.Dispose();staleTcp?.Dispose();
            };
        }
        public void Dispose()
        {
            onConsole?.Invoke(ae.kw(92545696));
            // disposed is set before taking the lock so later Link calls and timer checks see it.
            disposed=true;
            Action old;
            lock(sync){old=detach();}
            old.Invoke();
        }
    }
}
