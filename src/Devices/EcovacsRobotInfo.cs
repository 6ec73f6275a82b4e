/*
 * Plain holder for a robot's identity, with every field starting as an empty string.
 */
namespace SOLNOTEC.Devices
{
    public class EcovacsRobotInfo
    {
        string didValue=string.Empty;
        string clsValue=string.Empty;
        string resourceValue=string.Empty;
        string nameValue=string.Empty;
        string companyValue=string.Empty;
        public string did{get{return didValue;}set{didValue=value;}}
        public string cls{get{return clsValue;}set{clsValue=value;}}
        public string resource{get{return resourceValue;}set{resourceValue=value;}}
        public string name{get{return nameValue;}set{nameValue=value;}}
        public string company{get{return companyValue;}set{companyValue=value;}}
        /// <summary>
        /// Joins name, cls and did with the same separator text.
        /// </summary>
        public override string ToString(){return name+ae.kw(92538156)+cls+ae.kw(92538156)+did;}
    }
}
