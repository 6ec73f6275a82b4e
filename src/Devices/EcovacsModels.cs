/*
 * Builds a case-insensitive table from model codes to EcovacsModel records once, in the static
 * constructor, and answers lookups from it. Each registered entry is a code and a name joined by
 * '|', given a fixed combination of the cleanV2, workState and ultraHigh flags by its group. Alias
 * codes then copy the flags of a registered base code. find returns a new record marked
 * known=false for any code missing from the table.
 */
using System;
using System.Collections.Generic;
namespace SOLNOTEC.Devices
{
    public static class EcovacsModels
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so codes that differ only in letter case share one
        /// entry.
        /// </summary>
        static readonly Dictionary<string,EcovacsModel> models=new Dictionary<string,EcovacsModel>(StringComparer.OrdinalIgnoreCase);
        static EcovacsModels()
        {
            foreach(string baseCode in new string[]{ae.kw(92544439),ae.kw(92544408),ae.kw(92544509),ae.kw(92544450),ae.kw(92544547),ae.kw(92544516),ae.kw(92544620),ae.kw(92544589),ae.kw(92544682),ae.kw(92544652),ae.kw(92544661),ae.kw(92544758),ae.kw(92544731),ae.kw(92544831),ae.kw(92544771)})add(baseCode,true,false,false);
            foreach(string cv2Code in new string[]{ae.kw(92544871),ae.kw(92544832),ae.kw(92544928),ae.kw(92544896)})add(cv2Code,true,true,false);
            foreach(string ultraCode in new string[]{ae.kw(92544992),ae.kw(92544961),ae.kw(92543038),ae.kw(92543007),ae.kw(92543072),ae.kw(92543045),ae.kw(92543140),ae.kw(92543111),ae.kw(92543206),ae.kw(92543172),ae.kw(92543270),ae.kw(92543240),ae.kw(92543341),ae.kw(92543346),ae.kw(92543322),ae.kw(92543394),ae.kw(92543370),ae.kw(92543471)})add(ultraCode,false,false,true);
            // maxPlus is set on the returned record, so these two codes carry maxPlus=false. This
            // happens before the alias calls, which copy maxPlus from their base.
            foreach(string ultraCode in new string[]{ae.kw(92543434),ae.kw(92543441)})add(ultraCode,false,false,true).maxPlus=false;
            foreach(string ultraCode in new string[]{ae.kw(92543544),ae.kw(92543513)})add(ultraCode,false,true,true);
            // Aliases run after every add because alias reads its base code with the indexer. That
            // throws if the base was never registered, which fails the static constructor.
            alias(ae.kw(92543606),ae.kw(92543563));
            alias(ae.kw(92543826),ae.kw(92543911));
            alias(ae.kw(92546118),ae.kw(92546139));
            alias(ae.kw(92546238),ae.kw(92546227));
            alias(ae.kw(92546275),ae.kw(92546292));
            alias(ae.kw(92546258),ae.kw(92546343));
            alias(ae.kw(92546332),ae.kw(92546321));
            alias(ae.kw(92546420),ae.kw(92546377));
            alias(ae.kw(92546394),ae.kw(92546479));
            alias(ae.kw(92546491),ae.kw(92546444));
            alias(ae.kw(92546433),ae.kw(92546450));
            alias(ae.kw(92546516),ae.kw(92546601));
            alias(ae.kw(92546613),ae.kw(92546566));
            alias(ae.kw(92546660),ae.kw(92546681));
            alias(ae.kw(92546729),ae.kw(92546746));
            alias(ae.kw(92546812),ae.kw(92546801));
            alias(ae.kw(92546754),ae.kw(92546775));
            alias(ae.kw(92546856),ae.kw(92546877));
            alias(ae.kw(92546825),ae.kw(92546842));
            alias(ae.kw(92546990),ae.kw(92546979));
            alias(ae.kw(92546959),ae.kw(92546944));
            alias(ae.kw(92545071),ae.kw(92545056));
            alias(ae.kw(92545140),ae.kw(92545097));
            alias(ae.kw(92545114),ae.kw(92545199));
            alias(ae.kw(92545211),ae.kw(92545164));
            alias(ae.kw(92545271),ae.kw(92545224));
            alias(ae.kw(92545285),ae.kw(92545302));
        }
        /// <summary>
        /// Splits on '|': part one becomes the code and key, part two the name, and any further
        /// parts are ignored. An entry without '|' throws, and a repeated code replaces the earlier
        /// record.
        /// </summary>
        static EcovacsModel add(string entry,bool cleanV2,bool workState,bool ultraHigh)
        {
            string[] parts=entry.Split(new char[]{'|'});
            EcovacsModel model=new EcovacsModel(){
                code=parts[0],name=parts[1],cleanV2=cleanV2,workState=workState,ultraHigh=ultraHigh};
            models[parts[0]]=model;
            return model;
        }
        static void alias(string baseCode,string codes)
        {
            EcovacsModel source=models[baseCode];
            // Takes a space-separated list and gives each code its own record with the base's
            // flags but a shared fixed name. The new record replaces any record already stored
            // under that code.
            foreach(string code in codes.Split(new char[]{' '}))
            {
                models[code]=new EcovacsModel(){code=code,name=ae.kw(92545396),cleanV2=source.cleanV2,workState=source.workState,maxPlus=source.maxPlus,ultraHigh=source.ultraHigh};
            }
        }
        public static EcovacsModel find(string cls)
        {
            EcovacsModel model;
            // A null class is looked up as the empty string. A miss returns a new record that is
            // not stored.
            if(models.TryGetValue(cls??string.Empty,out model))return model;
            return new EcovacsModel(){code=cls??string.Empty,name=ae.kw(92545396),known=false};
        }
        public static IEnumerable<EcovacsModel> all{get{return models.Values;}}
    }
}
