/*
 * Declares 2349 public static fields of type ItemTypes.ItemType, from air to zinc, inside the
 * static class Types nested in the static partial class BuiltinBlocks, with no initializers,
 * constructors or methods. Nothing here assigns the fields, so each holds its type's default value
 * until it is assigned, and a read before then sees that default. The fields are neither readonly
 * nor const, so one assignment is seen by every reader of that field. Many names come in families:
 * a base name plus the same name ending in xn, xp, zn and zp, each a separate field that needs its
 * own assignment.
 */
namespace BlockTypes
{
    public static partial class BuiltinBlocks
    {
        /// <summary>
        /// As a static class, Types cannot be instantiated and every member must be static. Callers
        /// reach a field as BuiltinBlocks.Types.name. Each name has exactly one shared slot for the
        /// whole application domain, so two callers reading the same name always see the same
        /// value.
        /// </summary>
        public static class Types
        {
            /// <summary>
            /// Like every field in Types, air has no initializer. Comparing a value against air
            /// before air has been assigned compares it against the type's default value.
            /// </summary>
            public static ItemTypes.ItemType air;

            /// <summary>
            /// alarmbell starts the first five-field family: the base name, then the same name
            /// ending in xn, xp, zn and zp, in that order. Each of the five is its own static slot.
            /// Assigning alarmbell leaves alarmbellxn through alarmbellzp at their default until
            /// they are assigned too.
            /// </summary>
            public static ItemTypes.ItemType alarmbell;

            public static ItemTypes.ItemType alarmbellxn;

            public static ItemTypes.ItemType alarmbellxp;

            public static ItemTypes.ItemType alarmbellzn;

            public static ItemTypes.ItemType alarmbellzp;

            /// <summary>
            /// A five-field family shaped like alarmbell. Adding another suffixed form needs its
            /// own declaration and its own assignment, because declaring a field here gives it no
            /// value.
            /// </summary>
            public static ItemTypes.ItemType alchemisttable;

            public static ItemTypes.ItemType alchemisttablexn;

            public static ItemTypes.ItemType alchemisttablexp;

            public static ItemTypes.ItemType alchemisttablezn;

            public static ItemTypes.ItemType alchemisttablezp;

            /// <summary>
            /// alkanet, alkanetstage1 and alkanetstage2 are three names with numbered stage endings
            /// and no xn, xp, zn or zp forms. The same three-name shape recurs for barley, cabbage,
            /// cotton, flax, hemp, hollyhock and wolfsbane. For cotton and hemp, other names such
            /// as cottonengine and hempfibre sit between the base and its stages in declaration
            /// order.
            /// </summary>
            public static ItemTypes.ItemType alkanet;

            public static ItemTypes.ItemType alkanetstage1;

            public static ItemTypes.ItemType alkanetstage2;

            public static ItemTypes.ItemType animalcarcass;

            /// <summary>
            /// architrave has four colour-named siblings (blue, green, red, white) but no suffixed
            /// forms, so it makes five fields in all.
            /// </summary>
            public static ItemTypes.ItemType architrave;

            public static ItemTypes.ItemType architraveblue;

            public static ItemTypes.ItemType architravegreen;

            public static ItemTypes.ItemType architravered;

            public static ItemTypes.ItemType architravewhite;

            /// <summary>
            /// Five fields: artisttable and its four suffixed forms, which follow the base in xn,
            /// xp, zn, zp order as in every five-field family here.
            /// </summary>
            public static ItemTypes.ItemType artisttable;

            public static ItemTypes.ItemType artisttablexn;

            public static ItemTypes.ItemType artisttablexp;

            public static ItemTypes.ItemType artisttablezn;

            public static ItemTypes.ItemType artisttablezp;

            public static ItemTypes.ItemType astrolabe;

            /// <summary>
            /// Five fields in the alarmbell shape. Nothing links autocrafter to autocrafterxn at
            /// the language level, so each must be assigned.
            /// </summary>
            public static ItemTypes.ItemType autocrafter;

            public static ItemTypes.ItemType autocrafterxn;

            public static ItemTypes.ItemType autocrafterxp;

            public static ItemTypes.ItemType autocrafterzn;

            public static ItemTypes.ItemType autocrafterzp;

            public static ItemTypes.ItemType banner;

            public static ItemTypes.ItemType bannertool;

            public static ItemTypes.ItemType barley;

            public static ItemTypes.ItemType barleystage1;

            public static ItemTypes.ItemType barleystage2;

            /// <summary>
            /// bed and bedend each have their own xn, xp, zn and zp set, ten fields in total.
            /// Declarations follow character order here. 'e' sorts before 'x', so bedend and its
            /// four forms sit between bed and bedxn, and the base bed field is not next to its own
            /// suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType bed;

            public static ItemTypes.ItemType bedend;

            public static ItemTypes.ItemType bedendxn;

            public static ItemTypes.ItemType bedendxp;

            public static ItemTypes.ItemType bedendzn;

            public static ItemTypes.ItemType bedendzp;

            public static ItemTypes.ItemType bedxn;

            public static ItemTypes.ItemType bedxp;

            public static ItemTypes.ItemType bedzn;

            public static ItemTypes.ItemType bedzp;

            public static ItemTypes.ItemType beehive;

            public static ItemTypes.ItemType berry;

            public static ItemTypes.ItemType berrybush;

            public static ItemTypes.ItemType berrybushnpc;

            public static ItemTypes.ItemType berrymeal;

            /// <summary>
            /// Ten fields: blastfurnace and blastfurnacelit, each with xn, xp, zn and zp forms. The
            /// lit and plain sets are separate slots. Any code that moves between a name and its
            /// lit counterpart with the same suffix relies on both fields having been assigned.
            /// </summary>
            public static ItemTypes.ItemType blastfurnace;

            public static ItemTypes.ItemType blastfurnacelit;

            public static ItemTypes.ItemType blastfurnacelitxn;

            public static ItemTypes.ItemType blastfurnacelitxp;

            public static ItemTypes.ItemType blastfurnacelitzn;

            public static ItemTypes.ItemType blastfurnacelitzp;

            public static ItemTypes.ItemType blastfurnacexn;

            public static ItemTypes.ItemType blastfurnacexp;

            public static ItemTypes.ItemType blastfurnacezn;

            public static ItemTypes.ItemType blastfurnacezp;

            /// <summary>
            /// The same ten-field layout as the blastfurnace group: bloomery, bloomerylit, and four
            /// suffixed forms of each. The lit set comes first because 'l' sorts before 'x'.
            /// </summary>
            public static ItemTypes.ItemType bloomery;

            public static ItemTypes.ItemType bloomerylit;

            public static ItemTypes.ItemType bloomerylitxn;

            public static ItemTypes.ItemType bloomerylitxp;

            public static ItemTypes.ItemType bloomerylitzn;

            public static ItemTypes.ItemType bloomerylitzp;

            public static ItemTypes.ItemType bloomeryxn;

            public static ItemTypes.ItemType bloomeryxp;

            public static ItemTypes.ItemType bloomeryzn;

            public static ItemTypes.ItemType bloomeryzp;

            public static ItemTypes.ItemType bombearly;

            /// <summary>
            /// Twenty bombfuse fields. bombfuse, bombfuseblock, bombfusedelay, bombfusehigh and
            /// bombfusequad stand alone. bombfusestraight, bombfusethreesides and bombfusetwosides
            /// each carry four suffixed forms: 5 + 3 × 5 = 20.
            /// </summary>
            public static ItemTypes.ItemType bombfuse;

            public static ItemTypes.ItemType bombfuseblock;

            public static ItemTypes.ItemType bombfusedelay;

            public static ItemTypes.ItemType bombfusehigh;

            public static ItemTypes.ItemType bombfusequad;

            public static ItemTypes.ItemType bombfusestraight;

            public static ItemTypes.ItemType bombfusestraightxn;

            public static ItemTypes.ItemType bombfusestraightxp;

            public static ItemTypes.ItemType bombfusestraightzn;

            public static ItemTypes.ItemType bombfusestraightzp;

            public static ItemTypes.ItemType bombfusethreesides;

            public static ItemTypes.ItemType bombfusethreesidesxn;

            public static ItemTypes.ItemType bombfusethreesidesxp;

            public static ItemTypes.ItemType bombfusethreesideszn;

            public static ItemTypes.ItemType bombfusethreesideszp;

            public static ItemTypes.ItemType bombfusetwosides;

            public static ItemTypes.ItemType bombfusetwosidesxn;

            public static ItemTypes.ItemType bombfusetwosidesxp;

            public static ItemTypes.ItemType bombfusetwosideszn;

            public static ItemTypes.ItemType bombfusetwosideszp;

            /// <summary>
            /// The four bombshapedcharge base names give twelve fields. down and up have no
            /// suffixed forms, while side and stair have four each: 2 + 2 × 5 = 12.
            /// </summary>
            public static ItemTypes.ItemType bombshapedchargedown;

            public static ItemTypes.ItemType bombshapedchargeside;

            public static ItemTypes.ItemType bombshapedchargesidexn;

            public static ItemTypes.ItemType bombshapedchargesidexp;

            public static ItemTypes.ItemType bombshapedchargesidezn;

            public static ItemTypes.ItemType bombshapedchargesidezp;

            public static ItemTypes.ItemType bombshapedchargestair;

            public static ItemTypes.ItemType bombshapedchargestairxn;

            public static ItemTypes.ItemType bombshapedchargestairxp;

            public static ItemTypes.ItemType bombshapedchargestairzn;

            public static ItemTypes.ItemType bombshapedchargestairzp;

            public static ItemTypes.ItemType bombshapedchargeup;

            /// <summary>
            /// Twenty fields: bookcase, bookcase1, bookcase2 and bookcasefilled, each with xn, xp,
            /// zn and zp forms. bookcase's own four forms come last, after bookcasefilledzp,
            /// because '1', '2' and 'f' all sort before 'x'.
            /// </summary>
            public static ItemTypes.ItemType bookcase;

            public static ItemTypes.ItemType bookcase1;

            public static ItemTypes.ItemType bookcase1xn;

            public static ItemTypes.ItemType bookcase1xp;

            public static ItemTypes.ItemType bookcase1zn;

            public static ItemTypes.ItemType bookcase1zp;

            public static ItemTypes.ItemType bookcase2;

            public static ItemTypes.ItemType bookcase2xn;

            public static ItemTypes.ItemType bookcase2xp;

            public static ItemTypes.ItemType bookcase2zn;

            public static ItemTypes.ItemType bookcase2zp;

            public static ItemTypes.ItemType bookcasefilled;

            public static ItemTypes.ItemType bookcasefilledxn;

            public static ItemTypes.ItemType bookcasefilledxp;

            public static ItemTypes.ItemType bookcasefilledzn;

            public static ItemTypes.ItemType bookcasefilledzp;

            public static ItemTypes.ItemType bookcasexn;

            public static ItemTypes.ItemType bookcasexp;

            public static ItemTypes.ItemType bookcasezn;

            public static ItemTypes.ItemType bookcasezp;

            public static ItemTypes.ItemType bookofknowledge;

            public static ItemTypes.ItemType bow;

            public static ItemTypes.ItemType brassingot;

            public static ItemTypes.ItemType brassparts;

            public static ItemTypes.ItemType bread;

            public static ItemTypes.ItemType breadmeal;

            /// <summary>
            /// Six brick fields: the plain name and five colour-named ones (black, darkred,
            /// darkyellow, light, red), none with suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType bricks;

            public static ItemTypes.ItemType bricksblack;

            public static ItemTypes.ItemType bricksdarkred;

            public static ItemTypes.ItemType bricksdarkyellow;

            public static ItemTypes.ItemType brickslight;

            public static ItemTypes.ItemType bricksred;

            public static ItemTypes.ItemType bronzeingot;

            /// <summary>
            /// The lockbox families (bronze here, copper and steel further down) share the
            /// five-field shape. Each metal's five fields are declared and assigned independently
            /// of the others.
            /// </summary>
            public static ItemTypes.ItemType bronzelockbox;

            public static ItemTypes.ItemType bronzelockboxxn;

            public static ItemTypes.ItemType bronzelockboxxp;

            public static ItemTypes.ItemType bronzelockboxzn;

            public static ItemTypes.ItemType bronzelockboxzp;

            public static ItemTypes.ItemType bronzetools;

            public static ItemTypes.ItemType cabbage;

            public static ItemTypes.ItemType cabbagestage1;

            public static ItemTypes.ItemType cabbagestage2;

            public static ItemTypes.ItemType caltrops;

            /// <summary>
            /// Three fields. The state names join caltroptrap with an underscore (_loaded,
            /// _partial) instead of appending directly, and there are no xn, xp, zn or zp forms.
            /// </summary>
            public static ItemTypes.ItemType caltroptrap;

            public static ItemTypes.ItemType caltroptrap_loaded;

            public static ItemTypes.ItemType caltroptrap_partial;

            public static ItemTypes.ItemType candle;

            public static ItemTypes.ItemType carddata;

            public static ItemTypes.ItemType cardempty;

            public static ItemTypes.ItemType charcoal;

            public static ItemTypes.ItemType cherryblossom;

            /// <summary>
            /// Nine chest fields. Only chestmaker has suffixed forms; chest, chestluxury,
            /// chestprestige and chestresource stand alone. chestmaker's set sits between
            /// chestluxury and chestprestige in character order.
            /// </summary>
            public static ItemTypes.ItemType chest;

            public static ItemTypes.ItemType chestluxury;

            public static ItemTypes.ItemType chestmaker;

            public static ItemTypes.ItemType chestmakerxn;

            public static ItemTypes.ItemType chestmakerxp;

            public static ItemTypes.ItemType chestmakerzn;

            public static ItemTypes.ItemType chestmakerzp;

            public static ItemTypes.ItemType chestprestige;

            public static ItemTypes.ItemType chestresource;

            public static ItemTypes.ItemType chickencoop;

            public static ItemTypes.ItemType chickenmeal;

            public static ItemTypes.ItemType chickenpoop;

            public static ItemTypes.ItemType chickenraw;

            public static ItemTypes.ItemType clay;

            public static ItemTypes.ItemType coalore;

            public static ItemTypes.ItemType cokes;

            public static ItemTypes.ItemType colonykit;

            public static ItemTypes.ItemType commandtool;

            public static ItemTypes.ItemType compass;

            /// <summary>
            /// Five fields in the alarmbell shape, for compostingbin.
            /// </summary>
            public static ItemTypes.ItemType compostingbin;

            public static ItemTypes.ItemType compostingbinxn;

            public static ItemTypes.ItemType compostingbinxp;

            public static ItemTypes.ItemType compostingbinzn;

            public static ItemTypes.ItemType compostingbinzp;

            /// <summary>
            /// Five fields in the alarmbell shape, for constructionjob.
            /// </summary>
            public static ItemTypes.ItemType constructionjob;

            public static ItemTypes.ItemType constructionjobxn;

            public static ItemTypes.ItemType constructionjobxp;

            public static ItemTypes.ItemType constructionjobzn;

            public static ItemTypes.ItemType constructionjobzp;

            public static ItemTypes.ItemType cookedfish;

            public static ItemTypes.ItemType cookedmeat;

            public static ItemTypes.ItemType copper;

            /// <summary>
            /// Five fields: copperanvil and its four suffixed forms. copperarrow and copperingot
            /// follow because 'a' and 'i' come after 'anvilzp' only at their first differing
            /// letter.
            /// </summary>
            public static ItemTypes.ItemType copperanvil;

            public static ItemTypes.ItemType copperanvilxn;

            public static ItemTypes.ItemType copperanvilxp;

            public static ItemTypes.ItemType copperanvilzn;

            public static ItemTypes.ItemType copperanvilzp;

            public static ItemTypes.ItemType copperarrow;

            public static ItemTypes.ItemType copperingot;

            /// <summary>
            /// The copper member of the lockbox families, five fields shaped like bronzelockbox.
            /// </summary>
            public static ItemTypes.ItemType copperlockbox;

            public static ItemTypes.ItemType copperlockboxxn;

            public static ItemTypes.ItemType copperlockboxxp;

            public static ItemTypes.ItemType copperlockboxzn;

            public static ItemTypes.ItemType copperlockboxzp;

            public static ItemTypes.ItemType coppertools;

            /// <summary>
            /// Five fields: corbel and its xn, xp, zn and zp forms.
            /// </summary>
            public static ItemTypes.ItemType corbel;

            public static ItemTypes.ItemType corbelxn;

            public static ItemTypes.ItemType corbelxp;

            public static ItemTypes.ItemType corbelzn;

            public static ItemTypes.ItemType corbelzp;

            public static ItemTypes.ItemType cotton;

            /// <summary>
            /// Five fields for cottonengine. They are declared between cotton and cottonfibre,
            /// which splits cotton from its stage names.
            /// </summary>
            public static ItemTypes.ItemType cottonengine;

            public static ItemTypes.ItemType cottonenginexn;

            public static ItemTypes.ItemType cottonenginexp;

            public static ItemTypes.ItemType cottonenginezn;

            public static ItemTypes.ItemType cottonenginezp;

            public static ItemTypes.ItemType cottonfibre;

            public static ItemTypes.ItemType cottonstage1;

            public static ItemTypes.ItemType cottonstage2;

            public static ItemTypes.ItemType crate;

            public static ItemTypes.ItemType crossbow;

            public static ItemTypes.ItemType crossbowbolt;

            /// <summary>
            /// Fifteen fields: crownmoulding, crownmouldinginside and crownmouldingoutside, each
            /// with xn, xp, zn and zp. The base name's own suffixed forms come after both the
            /// inside and outside sets, because 'i' and 'o' sort before 'x'.
            /// </summary>
            public static ItemTypes.ItemType crownmoulding;

            public static ItemTypes.ItemType crownmouldinginside;

            public static ItemTypes.ItemType crownmouldinginsidexn;

            public static ItemTypes.ItemType crownmouldinginsidexp;

            public static ItemTypes.ItemType crownmouldinginsidezn;

            public static ItemTypes.ItemType crownmouldinginsidezp;

            public static ItemTypes.ItemType crownmouldingoutside;

            public static ItemTypes.ItemType crownmouldingoutsidexn;

            public static ItemTypes.ItemType crownmouldingoutsidexp;

            public static ItemTypes.ItemType crownmouldingoutsidezn;

            public static ItemTypes.ItemType crownmouldingoutsidezp;

            public static ItemTypes.ItemType crownmouldingxn;

            public static ItemTypes.ItemType crownmouldingxp;

            public static ItemTypes.ItemType crownmouldingzn;

            public static ItemTypes.ItemType crownmouldingzp;

            public static ItemTypes.ItemType darkstone;

            public static ItemTypes.ItemType dev_instant_construction;

            public static ItemTypes.ItemType dirt;

            public static ItemTypes.ItemType dirtfen;

            public static ItemTypes.ItemType dirtheath;

            /// <summary>
            /// Twenty-five fields: doorclosed, its four colour forms (blue, green, red, white), and
            /// xn, xp, zn and zp for the plain name and each colour, 5 × 5. The plain name's
            /// suffixed forms close the group. The five door groups that follow repeat this exact
            /// layout, so the door names total 6 × 25 = 150 fields.
            /// </summary>
            public static ItemTypes.ItemType doorclosed;

            public static ItemTypes.ItemType doorclosedblue;

            public static ItemTypes.ItemType doorclosedbluexn;

            public static ItemTypes.ItemType doorclosedbluexp;

            public static ItemTypes.ItemType doorclosedbluezn;

            public static ItemTypes.ItemType doorclosedbluezp;

            public static ItemTypes.ItemType doorclosedgreen;

            public static ItemTypes.ItemType doorclosedgreenxn;

            public static ItemTypes.ItemType doorclosedgreenxp;

            public static ItemTypes.ItemType doorclosedgreenzn;

            public static ItemTypes.ItemType doorclosedgreenzp;

            public static ItemTypes.ItemType doorclosedred;

            public static ItemTypes.ItemType doorclosedredxn;

            public static ItemTypes.ItemType doorclosedredxp;

            public static ItemTypes.ItemType doorclosedredzn;

            public static ItemTypes.ItemType doorclosedredzp;

            public static ItemTypes.ItemType doorclosedwhite;

            public static ItemTypes.ItemType doorclosedwhitexn;

            public static ItemTypes.ItemType doorclosedwhitexp;

            public static ItemTypes.ItemType doorclosedwhitezn;

            public static ItemTypes.ItemType doorclosedwhitezp;

            public static ItemTypes.ItemType doorclosedxn;

            public static ItemTypes.ItemType doorclosedxp;

            public static ItemTypes.ItemType doorclosedzn;

            public static ItemTypes.ItemType doorclosedzp;

            /// <summary>
            /// Twenty-five fields in the doorclosed layout. In every name the colour sits between
            /// the base and the suffix (doordoubleclosedleftbluexn), not after it.
            /// </summary>
            public static ItemTypes.ItemType doordoubleclosedleft;

            public static ItemTypes.ItemType doordoubleclosedleftblue;

            public static ItemTypes.ItemType doordoubleclosedleftbluexn;

            public static ItemTypes.ItemType doordoubleclosedleftbluexp;

            public static ItemTypes.ItemType doordoubleclosedleftbluezn;

            public static ItemTypes.ItemType doordoubleclosedleftbluezp;

            public static ItemTypes.ItemType doordoubleclosedleftgreen;

            public static ItemTypes.ItemType doordoubleclosedleftgreenxn;

            public static ItemTypes.ItemType doordoubleclosedleftgreenxp;

            public static ItemTypes.ItemType doordoubleclosedleftgreenzn;

            public static ItemTypes.ItemType doordoubleclosedleftgreenzp;

            public static ItemTypes.ItemType doordoubleclosedleftred;

            public static ItemTypes.ItemType doordoubleclosedleftredxn;

            public static ItemTypes.ItemType doordoubleclosedleftredxp;

            public static ItemTypes.ItemType doordoubleclosedleftredzn;

            public static ItemTypes.ItemType doordoubleclosedleftredzp;

            public static ItemTypes.ItemType doordoubleclosedleftwhite;

            public static ItemTypes.ItemType doordoubleclosedleftwhitexn;

            public static ItemTypes.ItemType doordoubleclosedleftwhitexp;

            public static ItemTypes.ItemType doordoubleclosedleftwhitezn;

            public static ItemTypes.ItemType doordoubleclosedleftwhitezp;

            public static ItemTypes.ItemType doordoubleclosedleftxn;

            public static ItemTypes.ItemType doordoubleclosedleftxp;

            public static ItemTypes.ItemType doordoubleclosedleftzn;

            public static ItemTypes.ItemType doordoubleclosedleftzp;

            /// <summary>
            /// The same 25-field layout as the previous group, with right in place of left. The two
            /// sets are separate fields, so assigning one does not assign the other.
            /// </summary>
            public static ItemTypes.ItemType doordoubleclosedright;

            public static ItemTypes.ItemType doordoubleclosedrightblue;

            public static ItemTypes.ItemType doordoubleclosedrightbluexn;

            public static ItemTypes.ItemType doordoubleclosedrightbluexp;

            public static ItemTypes.ItemType doordoubleclosedrightbluezn;

            public static ItemTypes.ItemType doordoubleclosedrightbluezp;

            public static ItemTypes.ItemType doordoubleclosedrightgreen;

            public static ItemTypes.ItemType doordoubleclosedrightgreenxn;

            public static ItemTypes.ItemType doordoubleclosedrightgreenxp;

            public static ItemTypes.ItemType doordoubleclosedrightgreenzn;

            public static ItemTypes.ItemType doordoubleclosedrightgreenzp;

            public static ItemTypes.ItemType doordoubleclosedrightred;

            public static ItemTypes.ItemType doordoubleclosedrightredxn;

            public static ItemTypes.ItemType doordoubleclosedrightredxp;

            public static ItemTypes.ItemType doordoubleclosedrightredzn;

            public static ItemTypes.ItemType doordoubleclosedrightredzp;

            public static ItemTypes.ItemType doordoubleclosedrightwhite;

            public static ItemTypes.ItemType doordoubleclosedrightwhitexn;

            public static ItemTypes.ItemType doordoubleclosedrightwhitexp;

            public static ItemTypes.ItemType doordoubleclosedrightwhitezn;

            public static ItemTypes.ItemType doordoubleclosedrightwhitezp;

            public static ItemTypes.ItemType doordoubleclosedrightxn;

            public static ItemTypes.ItemType doordoubleclosedrightxp;

            public static ItemTypes.ItemType doordoubleclosedrightzn;

            public static ItemTypes.ItemType doordoubleclosedrightzp;

            /// <summary>
            /// Twenty-five fields in the doorclosed layout for doordoubleopenleft.
            /// </summary>
            public static ItemTypes.ItemType doordoubleopenleft;

            public static ItemTypes.ItemType doordoubleopenleftblue;

            public static ItemTypes.ItemType doordoubleopenleftbluexn;

            public static ItemTypes.ItemType doordoubleopenleftbluexp;

            public static ItemTypes.ItemType doordoubleopenleftbluezn;

            public static ItemTypes.ItemType doordoubleopenleftbluezp;

            public static ItemTypes.ItemType doordoubleopenleftgreen;

            public static ItemTypes.ItemType doordoubleopenleftgreenxn;

            public static ItemTypes.ItemType doordoubleopenleftgreenxp;

            public static ItemTypes.ItemType doordoubleopenleftgreenzn;

            public static ItemTypes.ItemType doordoubleopenleftgreenzp;

            public static ItemTypes.ItemType doordoubleopenleftred;

            public static ItemTypes.ItemType doordoubleopenleftredxn;

            public static ItemTypes.ItemType doordoubleopenleftredxp;

            public static ItemTypes.ItemType doordoubleopenleftredzn;

            public static ItemTypes.ItemType doordoubleopenleftredzp;

            public static ItemTypes.ItemType doordoubleopenleftwhite;

            public static ItemTypes.ItemType doordoubleopenleftwhitexn;

            public static ItemTypes.ItemType doordoubleopenleftwhitexp;

            public static ItemTypes.ItemType doordoubleopenleftwhitezn;

            public static ItemTypes.ItemType doordoubleopenleftwhitezp;

            public static ItemTypes.ItemType doordoubleopenleftxn;

            public static ItemTypes.ItemType doordoubleopenleftxp;

            public static ItemTypes.ItemType doordoubleopenleftzn;

            public static ItemTypes.ItemType doordoubleopenleftzp;

            /// <summary>
            /// Twenty-five fields in the doorclosed layout for doordoubleopenright.
            /// </summary>
            public static ItemTypes.ItemType doordoubleopenright;

            public static ItemTypes.ItemType doordoubleopenrightblue;

            public static ItemTypes.ItemType doordoubleopenrightbluexn;

            public static ItemTypes.ItemType doordoubleopenrightbluexp;

            public static ItemTypes.ItemType doordoubleopenrightbluezn;

            public static ItemTypes.ItemType doordoubleopenrightbluezp;

            public static ItemTypes.ItemType doordoubleopenrightgreen;

            public static ItemTypes.ItemType doordoubleopenrightgreenxn;

            public static ItemTypes.ItemType doordoubleopenrightgreenxp;

            public static ItemTypes.ItemType doordoubleopenrightgreenzn;

            public static ItemTypes.ItemType doordoubleopenrightgreenzp;

            public static ItemTypes.ItemType doordoubleopenrightred;

            public static ItemTypes.ItemType doordoubleopenrightredxn;

            public static ItemTypes.ItemType doordoubleopenrightredxp;

            public static ItemTypes.ItemType doordoubleopenrightredzn;

            public static ItemTypes.ItemType doordoubleopenrightredzp;

            public static ItemTypes.ItemType doordoubleopenrightwhite;

            public static ItemTypes.ItemType doordoubleopenrightwhitexn;

            public static ItemTypes.ItemType doordoubleopenrightwhitexp;

            public static ItemTypes.ItemType doordoubleopenrightwhitezn;

            public static ItemTypes.ItemType doordoubleopenrightwhitezp;

            public static ItemTypes.ItemType doordoubleopenrightxn;

            public static ItemTypes.ItemType doordoubleopenrightxp;

            public static ItemTypes.ItemType doordoubleopenrightzn;

            public static ItemTypes.ItemType doordoubleopenrightzp;

            /// <summary>
            /// The last of the six 25-field door groups. dooropen sorts after every doordouble name
            /// because 'o' follows 'd'.
            /// </summary>
            public static ItemTypes.ItemType dooropen;

            public static ItemTypes.ItemType dooropenblue;

            public static ItemTypes.ItemType dooropenbluexn;

            public static ItemTypes.ItemType dooropenbluexp;

            public static ItemTypes.ItemType dooropenbluezn;

            public static ItemTypes.ItemType dooropenbluezp;

            public static ItemTypes.ItemType dooropengreen;

            public static ItemTypes.ItemType dooropengreenxn;

            public static ItemTypes.ItemType dooropengreenxp;

            public static ItemTypes.ItemType dooropengreenzn;

            public static ItemTypes.ItemType dooropengreenzp;

            public static ItemTypes.ItemType dooropenred;

            public static ItemTypes.ItemType dooropenredxn;

            public static ItemTypes.ItemType dooropenredxp;

            public static ItemTypes.ItemType dooropenredzn;

            public static ItemTypes.ItemType dooropenredzp;

            public static ItemTypes.ItemType dooropenwhite;

            public static ItemTypes.ItemType dooropenwhitexn;

            public static ItemTypes.ItemType dooropenwhitexp;

            public static ItemTypes.ItemType dooropenwhitezn;

            public static ItemTypes.ItemType dooropenwhitezp;

            public static ItemTypes.ItemType dooropenxn;

            public static ItemTypes.ItemType dooropenxp;

            public static ItemTypes.ItemType dooropenzn;

            public static ItemTypes.ItemType dooropenzp;

            /// <summary>
            /// Four fields: droppertrap, droppertrap_loaded, droppertrap_partial and
            /// droppertrapammo, with no suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType droppertrap;

            public static ItemTypes.ItemType droppertrap_loaded;

            public static ItemTypes.ItemType droppertrap_partial;

            public static ItemTypes.ItemType droppertrapammo;

            /// <summary>
            /// Five fields in the alarmbell shape, for dyertable.
            /// </summary>
            public static ItemTypes.ItemType dyertable;

            public static ItemTypes.ItemType dyertablexn;

            public static ItemTypes.ItemType dyertablexp;

            public static ItemTypes.ItemType dyertablezn;

            public static ItemTypes.ItemType dyertablezp;

            public static ItemTypes.ItemType earthenware;

            /// <summary>
            /// Forty fields. elevator, elevatorhorizontal, elevatorshaft, elevatorshaftdiagonal,
            /// elevatorshafthorizontal and its 3way, 4way and 90 forms each have xn, xp, zn and zp:
            /// 8 × 5 = 40. Every other continuation sorts before 'x'. So the suffixed forms of
            /// elevatorshafthorizontal, then elevatorshaft, then elevator come at the end, in that
            /// order.
            /// </summary>
            public static ItemTypes.ItemType elevator;

            public static ItemTypes.ItemType elevatorhorizontal;

            public static ItemTypes.ItemType elevatorhorizontalxn;

            public static ItemTypes.ItemType elevatorhorizontalxp;

            public static ItemTypes.ItemType elevatorhorizontalzn;

            public static ItemTypes.ItemType elevatorhorizontalzp;

            public static ItemTypes.ItemType elevatorshaft;

            public static ItemTypes.ItemType elevatorshaftdiagonal;

            public static ItemTypes.ItemType elevatorshaftdiagonalxn;

            public static ItemTypes.ItemType elevatorshaftdiagonalxp;

            public static ItemTypes.ItemType elevatorshaftdiagonalzn;

            public static ItemTypes.ItemType elevatorshaftdiagonalzp;

            public static ItemTypes.ItemType elevatorshafthorizontal;

            /// <summary>
            /// In character order the digits come before 'x', so 3way, 4way and 90 precede
            /// elevatorshafthorizontalxn. 90 follows 4way because '9' sorts after '4'.
            /// </summary>
            public static ItemTypes.ItemType elevatorshafthorizontal3way;

            public static ItemTypes.ItemType elevatorshafthorizontal3wayxn;

            public static ItemTypes.ItemType elevatorshafthorizontal3wayxp;

            public static ItemTypes.ItemType elevatorshafthorizontal3wayzn;

            public static ItemTypes.ItemType elevatorshafthorizontal3wayzp;

            public static ItemTypes.ItemType elevatorshafthorizontal4way;

            public static ItemTypes.ItemType elevatorshafthorizontal4wayxn;

            public static ItemTypes.ItemType elevatorshafthorizontal4wayxp;

            public static ItemTypes.ItemType elevatorshafthorizontal4wayzn;

            public static ItemTypes.ItemType elevatorshafthorizontal4wayzp;

            public static ItemTypes.ItemType elevatorshafthorizontal90;

            public static ItemTypes.ItemType elevatorshafthorizontal90xn;

            public static ItemTypes.ItemType elevatorshafthorizontal90xp;

            public static ItemTypes.ItemType elevatorshafthorizontal90zn;

            public static ItemTypes.ItemType elevatorshafthorizontal90zp;

            public static ItemTypes.ItemType elevatorshafthorizontalxn;

            public static ItemTypes.ItemType elevatorshafthorizontalxp;

            public static ItemTypes.ItemType elevatorshafthorizontalzn;

            public static ItemTypes.ItemType elevatorshafthorizontalzp;

            public static ItemTypes.ItemType elevatorshaftxn;

            public static ItemTypes.ItemType elevatorshaftxp;

            public static ItemTypes.ItemType elevatorshaftzn;

            public static ItemTypes.ItemType elevatorshaftzp;

            public static ItemTypes.ItemType elevatorxn;

            public static ItemTypes.ItemType elevatorxp;

            public static ItemTypes.ItemType elevatorzn;

            public static ItemTypes.ItemType elevatorzp;

            /// <summary>
            /// Five fields in the alarmbell shape, for engineerbench.
            /// </summary>
            public static ItemTypes.ItemType engineerbench;

            public static ItemTypes.ItemType engineerbenchxn;

            public static ItemTypes.ItemType engineerbenchxp;

            public static ItemTypes.ItemType engineerbenchzn;

            public static ItemTypes.ItemType engineerbenchzp;

            /// <summary>
            /// Three error names (erroridle, errornopath, errorpath) with no suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType erroridle;

            public static ItemTypes.ItemType errornopath;

            public static ItemTypes.ItemType errorpath;

            public static ItemTypes.ItemType eyeglasses;

            /// <summary>
            /// failsafe stands alone, while failsafe3 has four suffixed forms. They are distinct
            /// fields, six in all.
            /// </summary>
            public static ItemTypes.ItemType failsafe;

            public static ItemTypes.ItemType failsafe3;

            public static ItemTypes.ItemType failsafe3xn;

            public static ItemTypes.ItemType failsafe3xp;

            public static ItemTypes.ItemType failsafe3zn;

            public static ItemTypes.ItemType failsafe3zp;

            /// <summary>
            /// The fence names cover 131 fields. There are six plain ones: fence, four colours and
            /// fencestripped. There are four 25-field families in the doorclosed layout:
            /// fencemiddlecorner, fencemiddleend, fencemiddlemiddle and fencemiddlet. And there are
            /// five 5-field colour groups without suffixes: fencemiddlei, fencemiddlex,
            /// fencesolobottom, fencesolomiddle and fencesolotop. In all, 6 + 100 + 25 = 131.
            /// </summary>
            public static ItemTypes.ItemType fence;

            public static ItemTypes.ItemType fenceblue;

            public static ItemTypes.ItemType fencegreen;

            /// <summary>
            /// Twenty-five fields: the base, four colours, and xn, xp, zn and zp for each of those
            /// five.
            /// </summary>
            public static ItemTypes.ItemType fencemiddlecorner;

            public static ItemTypes.ItemType fencemiddlecornerblue;

            public static ItemTypes.ItemType fencemiddlecornerbluexn;

            public static ItemTypes.ItemType fencemiddlecornerbluexp;

            public static ItemTypes.ItemType fencemiddlecornerbluezn;

            public static ItemTypes.ItemType fencemiddlecornerbluezp;

            public static ItemTypes.ItemType fencemiddlecornergreen;

            public static ItemTypes.ItemType fencemiddlecornergreenxn;

            public static ItemTypes.ItemType fencemiddlecornergreenxp;

            public static ItemTypes.ItemType fencemiddlecornergreenzn;

            public static ItemTypes.ItemType fencemiddlecornergreenzp;

            public static ItemTypes.ItemType fencemiddlecornerred;

            public static ItemTypes.ItemType fencemiddlecornerredxn;

            public static ItemTypes.ItemType fencemiddlecornerredxp;

            public static ItemTypes.ItemType fencemiddlecornerredzn;

            public static ItemTypes.ItemType fencemiddlecornerredzp;

            public static ItemTypes.ItemType fencemiddlecornerwhite;

            public static ItemTypes.ItemType fencemiddlecornerwhitexn;

            public static ItemTypes.ItemType fencemiddlecornerwhitexp;

            public static ItemTypes.ItemType fencemiddlecornerwhitezn;

            public static ItemTypes.ItemType fencemiddlecornerwhitezp;

            public static ItemTypes.ItemType fencemiddlecornerxn;

            public static ItemTypes.ItemType fencemiddlecornerxp;

            public static ItemTypes.ItemType fencemiddlecornerzn;

            public static ItemTypes.ItemType fencemiddlecornerzp;

            /// <summary>
            /// Twenty-five fields, shaped like fencemiddlecorner, for fencemiddleend.
            /// </summary>
            public static ItemTypes.ItemType fencemiddleend;

            public static ItemTypes.ItemType fencemiddleendblue;

            public static ItemTypes.ItemType fencemiddleendbluexn;

            public static ItemTypes.ItemType fencemiddleendbluexp;

            public static ItemTypes.ItemType fencemiddleendbluezn;

            public static ItemTypes.ItemType fencemiddleendbluezp;

            public static ItemTypes.ItemType fencemiddleendgreen;

            public static ItemTypes.ItemType fencemiddleendgreenxn;

            public static ItemTypes.ItemType fencemiddleendgreenxp;

            public static ItemTypes.ItemType fencemiddleendgreenzn;

            public static ItemTypes.ItemType fencemiddleendgreenzp;

            public static ItemTypes.ItemType fencemiddleendred;

            public static ItemTypes.ItemType fencemiddleendredxn;

            public static ItemTypes.ItemType fencemiddleendredxp;

            public static ItemTypes.ItemType fencemiddleendredzn;

            public static ItemTypes.ItemType fencemiddleendredzp;

            public static ItemTypes.ItemType fencemiddleendwhite;

            public static ItemTypes.ItemType fencemiddleendwhitexn;

            public static ItemTypes.ItemType fencemiddleendwhitexp;

            public static ItemTypes.ItemType fencemiddleendwhitezn;

            public static ItemTypes.ItemType fencemiddleendwhitezp;

            public static ItemTypes.ItemType fencemiddleendxn;

            public static ItemTypes.ItemType fencemiddleendxp;

            public static ItemTypes.ItemType fencemiddleendzn;

            public static ItemTypes.ItemType fencemiddleendzp;

            /// <summary>
            /// Five fields, the base and its four colours, with no suffixed forms. fencemiddlex
            /// further down has the same shape.
            /// </summary>
            public static ItemTypes.ItemType fencemiddlei;

            public static ItemTypes.ItemType fencemiddleiblue;

            public static ItemTypes.ItemType fencemiddleigreen;

            public static ItemTypes.ItemType fencemiddleired;

            public static ItemTypes.ItemType fencemiddleiwhite;

            /// <summary>
            /// Twenty-five fields in the doorclosed layout, for fencemiddlemiddle.
            /// </summary>
            public static ItemTypes.ItemType fencemiddlemiddle;

            public static ItemTypes.ItemType fencemiddlemiddleblue;

            public static ItemTypes.ItemType fencemiddlemiddlebluexn;

            public static ItemTypes.ItemType fencemiddlemiddlebluexp;

            public static ItemTypes.ItemType fencemiddlemiddlebluezn;

            public static ItemTypes.ItemType fencemiddlemiddlebluezp;

            public static ItemTypes.ItemType fencemiddlemiddlegreen;

            public static ItemTypes.ItemType fencemiddlemiddlegreenxn;

            public static ItemTypes.ItemType fencemiddlemiddlegreenxp;

            public static ItemTypes.ItemType fencemiddlemiddlegreenzn;

            public static ItemTypes.ItemType fencemiddlemiddlegreenzp;

            public static ItemTypes.ItemType fencemiddlemiddlered;

            public static ItemTypes.ItemType fencemiddlemiddleredxn;

            public static ItemTypes.ItemType fencemiddlemiddleredxp;

            public static ItemTypes.ItemType fencemiddlemiddleredzn;

            public static ItemTypes.ItemType fencemiddlemiddleredzp;

            public static ItemTypes.ItemType fencemiddlemiddlewhite;

            public static ItemTypes.ItemType fencemiddlemiddlewhitexn;

            public static ItemTypes.ItemType fencemiddlemiddlewhitexp;

            public static ItemTypes.ItemType fencemiddlemiddlewhitezn;

            public static ItemTypes.ItemType fencemiddlemiddlewhitezp;

            public static ItemTypes.ItemType fencemiddlemiddlexn;

            public static ItemTypes.ItemType fencemiddlemiddlexp;

            public static ItemTypes.ItemType fencemiddlemiddlezn;

            public static ItemTypes.ItemType fencemiddlemiddlezp;

            /// <summary>
            /// Twenty-five fields in the doorclosed layout, for fencemiddlet.
            /// </summary>
            public static ItemTypes.ItemType fencemiddlet;

            public static ItemTypes.ItemType fencemiddletblue;

            public static ItemTypes.ItemType fencemiddletbluexn;

            public static ItemTypes.ItemType fencemiddletbluexp;

            public static ItemTypes.ItemType fencemiddletbluezn;

            public static ItemTypes.ItemType fencemiddletbluezp;

            public static ItemTypes.ItemType fencemiddletgreen;

            public static ItemTypes.ItemType fencemiddletgreenxn;

            public static ItemTypes.ItemType fencemiddletgreenxp;

            public static ItemTypes.ItemType fencemiddletgreenzn;

            public static ItemTypes.ItemType fencemiddletgreenzp;

            public static ItemTypes.ItemType fencemiddletred;

            public static ItemTypes.ItemType fencemiddletredxn;

            public static ItemTypes.ItemType fencemiddletredxp;

            public static ItemTypes.ItemType fencemiddletredzn;

            public static ItemTypes.ItemType fencemiddletredzp;

            public static ItemTypes.ItemType fencemiddletwhite;

            public static ItemTypes.ItemType fencemiddletwhitexn;

            public static ItemTypes.ItemType fencemiddletwhitexp;

            public static ItemTypes.ItemType fencemiddletwhitezn;

            public static ItemTypes.ItemType fencemiddletwhitezp;

            public static ItemTypes.ItemType fencemiddletxn;

            public static ItemTypes.ItemType fencemiddletxp;

            public static ItemTypes.ItemType fencemiddletzn;

            public static ItemTypes.ItemType fencemiddletzp;

            public static ItemTypes.ItemType fencemiddlex;

            public static ItemTypes.ItemType fencemiddlexblue;

            public static ItemTypes.ItemType fencemiddlexgreen;

            public static ItemTypes.ItemType fencemiddlexred;

            public static ItemTypes.ItemType fencemiddlexwhite;

            /// <summary>
            /// fencered, fencestripped and fencewhite are declared after the middle and solo
            /// groups, away from fenceblue and fencegreen, because 'r', 's' and 'w' sort after 'm'.
            /// </summary>
            public static ItemTypes.ItemType fencered;

            /// <summary>
            /// fencesolobottom, fencesolomiddle and fencesolotop are three five-field colour groups
            /// with no suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType fencesolobottom;

            public static ItemTypes.ItemType fencesolobottomblue;

            public static ItemTypes.ItemType fencesolobottomgreen;

            public static ItemTypes.ItemType fencesolobottomred;

            public static ItemTypes.ItemType fencesolobottomwhite;

            public static ItemTypes.ItemType fencesolomiddle;

            public static ItemTypes.ItemType fencesolomiddleblue;

            public static ItemTypes.ItemType fencesolomiddlegreen;

            public static ItemTypes.ItemType fencesolomiddlered;

            public static ItemTypes.ItemType fencesolomiddlewhite;

            public static ItemTypes.ItemType fencesolotop;

            public static ItemTypes.ItemType fencesolotopblue;

            public static ItemTypes.ItemType fencesolotopgreen;

            public static ItemTypes.ItemType fencesolotopred;

            public static ItemTypes.ItemType fencesolotopwhite;

            public static ItemTypes.ItemType fencestripped;

            public static ItemTypes.ItemType fencewhite;

            /// <summary>
            /// Five fields in the alarmbell shape, for firepit.
            /// </summary>
            public static ItemTypes.ItemType firepit;

            public static ItemTypes.ItemType firepitxn;

            public static ItemTypes.ItemType firepitxp;

            public static ItemTypes.ItemType firepitzn;

            public static ItemTypes.ItemType firepitzp;

            public static ItemTypes.ItemType firewood;

            /// <summary>
            /// Five fields in the alarmbell shape, for fisherman.
            /// </summary>
            public static ItemTypes.ItemType fisherman;

            public static ItemTypes.ItemType fishermanxn;

            public static ItemTypes.ItemType fishermanxp;

            public static ItemTypes.ItemType fishermanzn;

            public static ItemTypes.ItemType fishermanzp;

            public static ItemTypes.ItemType flax;

            public static ItemTypes.ItemType flaxstage1;

            public static ItemTypes.ItemType flaxstage2;

            /// <summary>
            /// Five fields in the alarmbell shape, for fletcherbench.
            /// </summary>
            public static ItemTypes.ItemType fletcherbench;

            public static ItemTypes.ItemType fletcherbenchxn;

            public static ItemTypes.ItemType fletcherbenchxp;

            public static ItemTypes.ItemType fletcherbenchzn;

            public static ItemTypes.ItemType fletcherbenchzp;

            public static ItemTypes.ItemType flowerboxitem;

            /// <summary>
            /// Ten fields in the blastfurnace layout: furnace and furnacelit, each with four
            /// suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType furnace;

            public static ItemTypes.ItemType furnacelit;

            public static ItemTypes.ItemType furnacelitxn;

            public static ItemTypes.ItemType furnacelitxp;

            public static ItemTypes.ItemType furnacelitzn;

            public static ItemTypes.ItemType furnacelitzp;

            public static ItemTypes.ItemType furnacexn;

            public static ItemTypes.ItemType furnacexp;

            public static ItemTypes.ItemType furnacezn;

            public static ItemTypes.ItemType furnacezp;

            /// <summary>
            /// Five fields in the alarmbell shape, for glassblower.
            /// </summary>
            public static ItemTypes.ItemType glassblower;

            public static ItemTypes.ItemType glassblowerxn;

            public static ItemTypes.ItemType glassblowerxp;

            public static ItemTypes.ItemType glassblowerzn;

            public static ItemTypes.ItemType glassblowerzp;

            public static ItemTypes.ItemType glasspiece;

            /// <summary>
            /// Ten fields: glider and glidersteel, each with four suffixed forms. gliderxn through
            /// gliderzp follow glidersteel's set because 's' sorts before 'x'.
            /// </summary>
            public static ItemTypes.ItemType glider;

            public static ItemTypes.ItemType glidersteel;

            public static ItemTypes.ItemType glidersteelxn;

            public static ItemTypes.ItemType glidersteelxp;

            public static ItemTypes.ItemType glidersteelzn;

            public static ItemTypes.ItemType glidersteelzp;

            public static ItemTypes.ItemType gliderxn;

            public static ItemTypes.ItemType gliderxp;

            public static ItemTypes.ItemType gliderzn;

            public static ItemTypes.ItemType gliderzp;

            public static ItemTypes.ItemType goldenshield;

            /// <summary>
            /// Five fields in the alarmbell shape, for goldenstatue.
            /// </summary>
            public static ItemTypes.ItemType goldenstatue;

            public static ItemTypes.ItemType goldenstatuexn;

            public static ItemTypes.ItemType goldenstatuexp;

            public static ItemTypes.ItemType goldenstatuezn;

            public static ItemTypes.ItemType goldenstatuezp;

            public static ItemTypes.ItemType goldingot;

            public static ItemTypes.ItemType goldjewellery;

            public static ItemTypes.ItemType goldore;

            /// <summary>
            /// Eight grass fields, none with suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType grass;

            public static ItemTypes.ItemType grassdry;

            public static ItemTypes.ItemType grassfen;

            public static ItemTypes.ItemType grassheath;

            public static ItemTypes.ItemType grassheathpurple;

            public static ItemTypes.ItemType grassmax;

            public static ItemTypes.ItemType grassmid;

            public static ItemTypes.ItemType grasswet;

            public static ItemTypes.ItemType grenadelauncher;

            public static ItemTypes.ItemType grenadelauncherammo;

            /// <summary>
            /// Five fields in the alarmbell shape, for grindstone.
            /// </summary>
            public static ItemTypes.ItemType grindstone;

            public static ItemTypes.ItemType grindstonexn;

            public static ItemTypes.ItemType grindstonexp;

            public static ItemTypes.ItemType grindstonezn;

            public static ItemTypes.ItemType grindstonezp;

            /// <summary>
            /// Five fields in the alarmbell shape, for groundflowerbox.
            /// </summary>
            public static ItemTypes.ItemType groundflowerbox;

            public static ItemTypes.ItemType groundflowerboxxn;

            public static ItemTypes.ItemType groundflowerboxxp;

            public static ItemTypes.ItemType groundflowerboxzn;

            public static ItemTypes.ItemType groundflowerboxzp;

            /// <summary>
            /// Sixty-five guard fields. Six weapon names (bow, crossbow, grenade, handcannon,
            /// musket, slinger) each have a day and a night form, and each form has xn, xp, zn and
            /// zp: 6 × 2 × 5 = 60. Add the five-field guardpoison set, which has no day or night
            /// form.
            /// </summary>
            public static ItemTypes.ItemType guardbowdayjob;

            public static ItemTypes.ItemType guardbowdayjobxn;

            public static ItemTypes.ItemType guardbowdayjobxp;

            public static ItemTypes.ItemType guardbowdayjobzn;

            public static ItemTypes.ItemType guardbowdayjobzp;

            /// <summary>
            /// The night set is declared after the day set because 'd' sorts before 'n'. It is
            /// still five separate fields.
            /// </summary>
            public static ItemTypes.ItemType guardbownightjob;

            public static ItemTypes.ItemType guardbownightjobxn;

            public static ItemTypes.ItemType guardbownightjobxp;

            public static ItemTypes.ItemType guardbownightjobzn;

            public static ItemTypes.ItemType guardbownightjobzp;

            /// <summary>
            /// Ten crossbow guard fields: a day and a night five-field set.
            /// </summary>
            public static ItemTypes.ItemType guardcrossbowdayjob;

            public static ItemTypes.ItemType guardcrossbowdayjobxn;

            public static ItemTypes.ItemType guardcrossbowdayjobxp;

            public static ItemTypes.ItemType guardcrossbowdayjobzn;

            public static ItemTypes.ItemType guardcrossbowdayjobzp;

            public static ItemTypes.ItemType guardcrossbownightjob;

            public static ItemTypes.ItemType guardcrossbownightjobxn;

            public static ItemTypes.ItemType guardcrossbownightjobxp;

            public static ItemTypes.ItemType guardcrossbownightjobzn;

            public static ItemTypes.ItemType guardcrossbownightjobzp;

            /// <summary>
            /// Ten grenade guard fields: a day and a night five-field set.
            /// </summary>
            public static ItemTypes.ItemType guardgrenadedayjob;

            public static ItemTypes.ItemType guardgrenadedayjobxn;

            public static ItemTypes.ItemType guardgrenadedayjobxp;

            public static ItemTypes.ItemType guardgrenadedayjobzn;

            public static ItemTypes.ItemType guardgrenadedayjobzp;

            public static ItemTypes.ItemType guardgrenadenightjob;

            public static ItemTypes.ItemType guardgrenadenightjobxn;

            public static ItemTypes.ItemType guardgrenadenightjobxp;

            public static ItemTypes.ItemType guardgrenadenightjobzn;

            public static ItemTypes.ItemType guardgrenadenightjobzp;

            /// <summary>
            /// Ten handcannon guard fields: a day and a night five-field set.
            /// </summary>
            public static ItemTypes.ItemType guardhandcannondayjob;

            public static ItemTypes.ItemType guardhandcannondayjobxn;

            public static ItemTypes.ItemType guardhandcannondayjobxp;

            public static ItemTypes.ItemType guardhandcannondayjobzn;

            public static ItemTypes.ItemType guardhandcannondayjobzp;

            public static ItemTypes.ItemType guardhandcannonnightjob;

            public static ItemTypes.ItemType guardhandcannonnightjobxn;

            public static ItemTypes.ItemType guardhandcannonnightjobxp;

            public static ItemTypes.ItemType guardhandcannonnightjobzn;

            public static ItemTypes.ItemType guardhandcannonnightjobzp;

            /// <summary>
            /// Ten musket guard fields: a day and a night five-field set.
            /// </summary>
            public static ItemTypes.ItemType guardmusketdayjob;

            public static ItemTypes.ItemType guardmusketdayjobxn;

            public static ItemTypes.ItemType guardmusketdayjobxp;

            public static ItemTypes.ItemType guardmusketdayjobzn;

            public static ItemTypes.ItemType guardmusketdayjobzp;

            public static ItemTypes.ItemType guardmusketnightjob;

            public static ItemTypes.ItemType guardmusketnightjobxn;

            public static ItemTypes.ItemType guardmusketnightjobxp;

            public static ItemTypes.ItemType guardmusketnightjobzn;

            public static ItemTypes.ItemType guardmusketnightjobzp;

            /// <summary>
            /// Five fields: guardpoison and its four suffixed forms, with no day or night split.
            /// </summary>
            public static ItemTypes.ItemType guardpoison;

            public static ItemTypes.ItemType guardpoisonxn;

            public static ItemTypes.ItemType guardpoisonxp;

            public static ItemTypes.ItemType guardpoisonzn;

            public static ItemTypes.ItemType guardpoisonzp;

            /// <summary>
            /// Ten slinger guard fields, the last of the six weapon pairs.
            /// </summary>
            public static ItemTypes.ItemType guardslingerdayjob;

            public static ItemTypes.ItemType guardslingerdayjobxn;

            public static ItemTypes.ItemType guardslingerdayjobxp;

            public static ItemTypes.ItemType guardslingerdayjobzn;

            public static ItemTypes.ItemType guardslingerdayjobzp;

            public static ItemTypes.ItemType guardslingernightjob;

            public static ItemTypes.ItemType guardslingernightjobxn;

            public static ItemTypes.ItemType guardslingernightjobxp;

            public static ItemTypes.ItemType guardslingernightjobzn;

            public static ItemTypes.ItemType guardslingernightjobzp;

            public static ItemTypes.ItemType gunpowder;

            /// <summary>
            /// Four fields: gunpowdertrap, its _loaded and _partial forms, and gunpowdertrapammo.
            /// </summary>
            public static ItemTypes.ItemType gunpowdertrap;

            public static ItemTypes.ItemType gunpowdertrap_loaded;

            public static ItemTypes.ItemType gunpowdertrap_partial;

            public static ItemTypes.ItemType gunpowdertrapammo;

            /// <summary>
            /// Five fields in the alarmbell shape, for gunsmith.
            /// </summary>
            public static ItemTypes.ItemType gunsmith;

            public static ItemTypes.ItemType gunsmithxn;

            public static ItemTypes.ItemType gunsmithxp;

            public static ItemTypes.ItemType gunsmithzn;

            public static ItemTypes.ItemType gunsmithzp;

            /// <summary>
            /// Sixteen fields. guntrap, guntrap_loaded, guntrap_partial and guntrapammo come first.
            /// Then each of xn, xp, zn and zp has three fields, with the state after the suffix
            /// (guntrapxn_loaded, not guntrap_loadedxn): 4 + 4 × 3 = 16. Only the ammo name has no
            /// suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType guntrap;

            public static ItemTypes.ItemType guntrap_loaded;

            public static ItemTypes.ItemType guntrap_partial;

            public static ItemTypes.ItemType guntrapammo;

            public static ItemTypes.ItemType guntrapxn;

            public static ItemTypes.ItemType guntrapxn_loaded;

            public static ItemTypes.ItemType guntrapxn_partial;

            public static ItemTypes.ItemType guntrapxp;

            public static ItemTypes.ItemType guntrapxp_loaded;

            public static ItemTypes.ItemType guntrapxp_partial;

            public static ItemTypes.ItemType guntrapzn;

            public static ItemTypes.ItemType guntrapzn_loaded;

            public static ItemTypes.ItemType guntrapzn_partial;

            public static ItemTypes.ItemType guntrapzp;

            public static ItemTypes.ItemType guntrapzp_loaded;

            public static ItemTypes.ItemType guntrapzp_partial;

            public static ItemTypes.ItemType handcannon;

            public static ItemTypes.ItemType handcannonammo;

            public static ItemTypes.ItemType hemp;

            public static ItemTypes.ItemType hempfibre;

            public static ItemTypes.ItemType hempstage1;

            public static ItemTypes.ItemType hempstage2;

            public static ItemTypes.ItemType hollyhock;

            public static ItemTypes.ItemType hollyhockstage1;

            public static ItemTypes.ItemType hollyhockstage2;

            /// <summary>
            /// Eleven infinite names, none with suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType infiniteclay;

            public static ItemTypes.ItemType infinitecoal;

            public static ItemTypes.ItemType infinitecopper;

            public static ItemTypes.ItemType infinitegold;

            public static ItemTypes.ItemType infiniteiron;

            public static ItemTypes.ItemType infinitelead;

            public static ItemTypes.ItemType infinitesilicasand;

            public static ItemTypes.ItemType infinitestone;

            public static ItemTypes.ItemType infinitesulfur;

            public static ItemTypes.ItemType infinitetin;

            public static ItemTypes.ItemType infinitezinc;

            public static ItemTypes.ItemType ironbloom;

            public static ItemTypes.ItemType ironore;

            public static ItemTypes.ItemType irontools;

            public static ItemTypes.ItemType ironwrought;

            /// <summary>
            /// Five fields in the alarmbell shape, for jewellerbench.
            /// </summary>
            public static ItemTypes.ItemType jewellerbench;

            public static ItemTypes.ItemType jewellerbenchxn;

            public static ItemTypes.ItemType jewellerbenchxp;

            public static ItemTypes.ItemType jewellerbenchzn;

            public static ItemTypes.ItemType jewellerbenchzp;

            /// <summary>
            /// Ten fields: jobblockcrafter and jobblockcrafteradvanced, each with four suffixed
            /// forms. The advanced set comes first because 'a' sorts before 'x'.
            /// </summary>
            public static ItemTypes.ItemType jobblockcrafter;

            public static ItemTypes.ItemType jobblockcrafteradvanced;

            public static ItemTypes.ItemType jobblockcrafteradvancedxn;

            public static ItemTypes.ItemType jobblockcrafteradvancedxp;

            public static ItemTypes.ItemType jobblockcrafteradvancedzn;

            public static ItemTypes.ItemType jobblockcrafteradvancedzp;

            public static ItemTypes.ItemType jobblockcrafterxn;

            public static ItemTypes.ItemType jobblockcrafterxp;

            public static ItemTypes.ItemType jobblockcrafterzn;

            public static ItemTypes.ItemType jobblockcrafterzp;

            /// <summary>
            /// Five fields in the alarmbell shape, for kiln.
            /// </summary>
            public static ItemTypes.ItemType kiln;

            public static ItemTypes.ItemType kilnxn;

            public static ItemTypes.ItemType kilnxp;

            public static ItemTypes.ItemType kilnzn;

            public static ItemTypes.ItemType kilnzp;

            /// <summary>
            /// Sixteen lantern fields. Only lanternside has xn, xp, zn and zp forms; the rest,
            /// including lanternfloor, lanternitem and lanternroof, stand alone.
            /// </summary>
            public static ItemTypes.ItemType lanternblue;

            public static ItemTypes.ItemType lanterncyan;

            public static ItemTypes.ItemType lanternfloor;

            public static ItemTypes.ItemType lanterngreen;

            public static ItemTypes.ItemType lanternitem;

            public static ItemTypes.ItemType lanternorange;

            public static ItemTypes.ItemType lanternpink;

            public static ItemTypes.ItemType lanternred;

            public static ItemTypes.ItemType lanternroof;

            public static ItemTypes.ItemType lanternside;

            public static ItemTypes.ItemType lanternsidexn;

            public static ItemTypes.ItemType lanternsidexp;

            public static ItemTypes.ItemType lanternsidezn;

            public static ItemTypes.ItemType lanternsidezp;

            public static ItemTypes.ItemType lanternwhite;

            public static ItemTypes.ItemType lanternyellow;

            public static ItemTypes.ItemType leadingot;

            public static ItemTypes.ItemType leadore;

            public static ItemTypes.ItemType leather;

            /// <summary>
            /// Eight leaves fields, none with suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType leaves;

            public static ItemTypes.ItemType leavesfallorange;

            public static ItemTypes.ItemType leavesfallred;

            public static ItemTypes.ItemType leavesfallyellow;

            public static ItemTypes.ItemType leavesgreendark;

            public static ItemTypes.ItemType leavesgreenlight;

            public static ItemTypes.ItemType leavestaiga;

            public static ItemTypes.ItemType leavestemperate;

            public static ItemTypes.ItemType linen;

            public static ItemTypes.ItemType logtaiga;

            public static ItemTypes.ItemType logtemperate;

            public static ItemTypes.ItemType logwall;

            public static ItemTypes.ItemType luxurygarments;

            public static ItemTypes.ItemType machinetools;

            public static ItemTypes.ItemType manuscript;

            /// <summary>
            /// Ten fields: merchanthub and merchanthub2, each with four suffixed forms. The digit 2
            /// sorts before 'x', so merchanthub2's set comes before merchanthubxn.
            /// </summary>
            public static ItemTypes.ItemType merchanthub;

            public static ItemTypes.ItemType merchanthub2;

            public static ItemTypes.ItemType merchanthub2xn;

            public static ItemTypes.ItemType merchanthub2xp;

            public static ItemTypes.ItemType merchanthub2zn;

            public static ItemTypes.ItemType merchanthub2zp;

            public static ItemTypes.ItemType merchanthubxn;

            public static ItemTypes.ItemType merchanthubxp;

            public static ItemTypes.ItemType merchanthubzn;

            public static ItemTypes.ItemType merchanthubzp;

            public static ItemTypes.ItemType metalgear;

            /// <summary>
            /// Five fields in the alarmbell shape, for metallathe.
            /// </summary>
            public static ItemTypes.ItemType metallathe;

            public static ItemTypes.ItemType metallathexn;

            public static ItemTypes.ItemType metallathexp;

            public static ItemTypes.ItemType metallathezn;

            public static ItemTypes.ItemType metallathezp;

            /// <summary>
            /// Five fields in the alarmbell shape, for minerjob.
            /// </summary>
            public static ItemTypes.ItemType minerjob;

            public static ItemTypes.ItemType minerjobxn;

            public static ItemTypes.ItemType minerjobxp;

            public static ItemTypes.ItemType minerjobzn;

            public static ItemTypes.ItemType minerjobzp;

            public static ItemTypes.ItemType missingerror;

            public static ItemTypes.ItemType monocular;

            public static ItemTypes.ItemType mouldingitem;

            public static ItemTypes.ItemType movabletype;

            public static ItemTypes.ItemType mudbricks;

            public static ItemTypes.ItemType musket;

            public static ItemTypes.ItemType musketammo;

            public static ItemTypes.ItemType nitro;

            public static ItemTypes.ItemType notools;

            public static ItemTypes.ItemType npcblockerair;

            public static ItemTypes.ItemType npcicon;

            /// <summary>
            /// Eleven fields: npcshop and npcshop2, each with xn, xp, zn and zp, plus
            /// npcshop2hidden, which has no suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType npcshop;

            public static ItemTypes.ItemType npcshop2;

            public static ItemTypes.ItemType npcshop2hidden;

            public static ItemTypes.ItemType npcshop2xn;

            public static ItemTypes.ItemType npcshop2xp;

            public static ItemTypes.ItemType npcshop2zn;

            public static ItemTypes.ItemType npcshop2zp;

            public static ItemTypes.ItemType npcshopxn;

            public static ItemTypes.ItemType npcshopxp;

            public static ItemTypes.ItemType npcshopzn;

            public static ItemTypes.ItemType npcshopzp;

            public static ItemTypes.ItemType outpostbanner;

            /// <summary>
            /// Five paint names: four colours and paintstripped.
            /// </summary>
            public static ItemTypes.ItemType paintblue;

            public static ItemTypes.ItemType paintgreen;

            public static ItemTypes.ItemType paintred;

            public static ItemTypes.ItemType paintstripped;

            public static ItemTypes.ItemType paintwhite;

            public static ItemTypes.ItemType paper;

            /// <summary>
            /// Five fields in the alarmbell shape, for papermakersmould.
            /// </summary>
            public static ItemTypes.ItemType papermakersmould;

            public static ItemTypes.ItemType papermakersmouldxn;

            public static ItemTypes.ItemType papermakersmouldxp;

            public static ItemTypes.ItemType papermakersmouldzn;

            public static ItemTypes.ItemType papermakersmouldzp;

            public static ItemTypes.ItemType parchment;

            /// <summary>
            /// Twenty-one fields: pillar alone, then pillarbottom, pillarmiddle, pillartop and
            /// pillartopbottom, each with four colour forms and no suffixes: 1 + 4 × 5 = 21.
            /// </summary>
            public static ItemTypes.ItemType pillar;

            public static ItemTypes.ItemType pillarbottom;

            public static ItemTypes.ItemType pillarbottomblue;

            public static ItemTypes.ItemType pillarbottomgreen;

            public static ItemTypes.ItemType pillarbottomred;

            public static ItemTypes.ItemType pillarbottomwhite;

            public static ItemTypes.ItemType pillarmiddle;

            public static ItemTypes.ItemType pillarmiddleblue;

            public static ItemTypes.ItemType pillarmiddlegreen;

            public static ItemTypes.ItemType pillarmiddlered;

            public static ItemTypes.ItemType pillarmiddlewhite;

            public static ItemTypes.ItemType pillartop;

            public static ItemTypes.ItemType pillartopblue;

            /// <summary>
            /// pillartopbottom and its colours sit between pillartopblue and pillartopgreen,
            /// because 'bo' sorts after 'bl' and before 'g'. This splits the pillartop colours into
            /// two runs.
            /// </summary>
            public static ItemTypes.ItemType pillartopbottom;

            public static ItemTypes.ItemType pillartopbottomblue;

            public static ItemTypes.ItemType pillartopbottomgreen;

            public static ItemTypes.ItemType pillartopbottomred;

            public static ItemTypes.ItemType pillartopbottomwhite;

            public static ItemTypes.ItemType pillartopgreen;

            public static ItemTypes.ItemType pillartopred;

            public static ItemTypes.ItemType pillartopwhite;

            /// <summary>
            /// Six planks fields (planks, four colours and plankscoated), none with suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType planks;

            public static ItemTypes.ItemType planksblue;

            public static ItemTypes.ItemType plankscoated;

            public static ItemTypes.ItemType planksgreen;

            public static ItemTypes.ItemType planksred;

            public static ItemTypes.ItemType plankswhite;

            public static ItemTypes.ItemType plaster;

            public static ItemTypes.ItemType points;

            public static ItemTypes.ItemType poisondart;

            public static ItemTypes.ItemType potash;

            public static ItemTypes.ItemType potempty;

            public static ItemTypes.ItemType potflour;

            /// <summary>
            /// Five fields in the alarmbell shape, for potterystation.
            /// </summary>
            public static ItemTypes.ItemType potterystation;

            public static ItemTypes.ItemType potterystationxn;

            public static ItemTypes.ItemType potterystationxp;

            public static ItemTypes.ItemType potterystationzn;

            public static ItemTypes.ItemType potterystationzp;

            public static ItemTypes.ItemType potwater;

            /// <summary>
            /// Five fields in the alarmbell shape, for printingpress.
            /// </summary>
            public static ItemTypes.ItemType printingpress;

            public static ItemTypes.ItemType printingpressxn;

            public static ItemTypes.ItemType printingpressxp;

            public static ItemTypes.ItemType printingpresszn;

            public static ItemTypes.ItemType printingpresszp;

            /// <summary>
            /// Four projectile_ names, joined with an underscore and without suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType projectile_arrow;

            public static ItemTypes.ItemType projectile_crossbowbolt;

            public static ItemTypes.ItemType projectile_parent;

            public static ItemTypes.ItemType projectile_slingbullet;

            /// <summary>
            /// Sixteen fields in the guntrap layout: four unsuffixed names, then _loaded and
            /// _partial after each of xn, xp, zn and zp.
            /// </summary>
            public static ItemTypes.ItemType projectiletrap;

            public static ItemTypes.ItemType projectiletrap_loaded;

            public static ItemTypes.ItemType projectiletrap_partial;

            public static ItemTypes.ItemType projectiletrapammo;

            public static ItemTypes.ItemType projectiletrapxn;

            public static ItemTypes.ItemType projectiletrapxn_loaded;

            public static ItemTypes.ItemType projectiletrapxn_partial;

            public static ItemTypes.ItemType projectiletrapxp;

            public static ItemTypes.ItemType projectiletrapxp_loaded;

            public static ItemTypes.ItemType projectiletrapxp_partial;

            public static ItemTypes.ItemType projectiletrapzn;

            public static ItemTypes.ItemType projectiletrapzn_loaded;

            public static ItemTypes.ItemType projectiletrapzn_partial;

            public static ItemTypes.ItemType projectiletrapzp;

            public static ItemTypes.ItemType projectiletrapzp_loaded;

            public static ItemTypes.ItemType projectiletrapzp_partial;

            /// <summary>
            /// Eight psapling fields. Each has a sapling counterpart further down with the leading
            /// p dropped.
            /// </summary>
            public static ItemTypes.ItemType psaplingcherry;

            public static ItemTypes.ItemType psaplingdark;

            public static ItemTypes.ItemType psaplingfallorange;

            public static ItemTypes.ItemType psaplingfallred;

            public static ItemTypes.ItemType psaplingfallyellow;

            public static ItemTypes.ItemType psaplinglight;

            public static ItemTypes.ItemType psaplingtaiga;

            public static ItemTypes.ItemType psaplingtemperate;

            /// <summary>
            /// Ninety-one fields. After the base name come 30 inside names, one item name, 30
            /// outside names, 20 side names and 9 suffixed forms of the base: 1 + 30 + 1 + 30 + 20
            /// + 9 = 91. The inside and outside sets use six single suffixes (xn, xp, yn, yp, zn,
            /// zp). Each of those also has four two-part suffixes ending in xn, xp, zn or zp, so 6
            /// + 6 × 4 = 30.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrowndark;

            /// <summary>
            /// Within each letter x, y or z the order is: the single suffix ending in n, the one
            /// ending in p, the four two-part forms starting with p, then the four starting with n.
            /// So xpxn to xpzp come before xnxn to xnzp. This is not character order, where xnxn
            /// would come before xp.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrowndarkinsidexn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidexp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidexpxn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidexpxp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidexpzn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidexpzp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidexnxn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidexnxp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidexnzn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidexnzp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideyn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideyp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideypxn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideypxp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideypzn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideypzp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideynxn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideynxp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideynzn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideynzp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidezn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidezp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidezpxn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidezpxp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidezpzn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsidezpzp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideznxn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideznxp;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideznzn;

            public static ItemTypes.ItemType quarterblockbrowndarkinsideznzp;

            /// <summary>
            /// The item field has no suffixed forms and separates the inside and outside sets.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrowndarkitem;

            /// <summary>
            /// Thirty fields in the same order as the inside set.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrowndarkoutsidexn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidexp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidexpxn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidexpxp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidexpzn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidexpzp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidexnxn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidexnxp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidexnzn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidexnzp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideyn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideyp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideypxn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideypxp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideypzn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideypzp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideynxn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideynxp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideynzn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideynzp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidezn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidezp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidezpxn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidezpxp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidezpzn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsidezpzp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideznxn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideznxp;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideznzn;

            public static ItemTypes.ItemType quarterblockbrowndarkoutsideznzp;

            /// <summary>
            /// Twenty fields: the inside layout without any y suffix, so 4 single suffixes plus 4 ×
            /// 4 two-part ones.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrowndarksidexn;

            public static ItemTypes.ItemType quarterblockbrowndarksidexp;

            public static ItemTypes.ItemType quarterblockbrowndarksidexpxn;

            public static ItemTypes.ItemType quarterblockbrowndarksidexpxp;

            public static ItemTypes.ItemType quarterblockbrowndarksidexpzn;

            public static ItemTypes.ItemType quarterblockbrowndarksidexpzp;

            public static ItemTypes.ItemType quarterblockbrowndarksidexnxn;

            public static ItemTypes.ItemType quarterblockbrowndarksidexnxp;

            public static ItemTypes.ItemType quarterblockbrowndarksidexnzn;

            public static ItemTypes.ItemType quarterblockbrowndarksidexnzp;

            public static ItemTypes.ItemType quarterblockbrowndarksidezn;

            public static ItemTypes.ItemType quarterblockbrowndarksidezp;

            public static ItemTypes.ItemType quarterblockbrowndarksidezpxn;

            public static ItemTypes.ItemType quarterblockbrowndarksidezpxp;

            public static ItemTypes.ItemType quarterblockbrowndarksidezpzn;

            public static ItemTypes.ItemType quarterblockbrowndarksidezpzp;

            public static ItemTypes.ItemType quarterblockbrowndarksideznxn;

            public static ItemTypes.ItemType quarterblockbrowndarksideznxp;

            public static ItemTypes.ItemType quarterblockbrowndarksideznzn;

            public static ItemTypes.ItemType quarterblockbrowndarksideznzp;

            /// <summary>
            /// Nine suffixed forms of the base name: xn, xp, yn, the four yn two-part forms, zn and
            /// zp. Among the base name's forms, only yn has two-part endings.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrowndarkxn;

            public static ItemTypes.ItemType quarterblockbrowndarkxp;

            public static ItemTypes.ItemType quarterblockbrowndarkyn;

            public static ItemTypes.ItemType quarterblockbrowndarkynxn;

            public static ItemTypes.ItemType quarterblockbrowndarkynxp;

            public static ItemTypes.ItemType quarterblockbrowndarkynzn;

            public static ItemTypes.ItemType quarterblockbrowndarkynzp;

            public static ItemTypes.ItemType quarterblockbrowndarkzn;

            public static ItemTypes.ItemType quarterblockbrowndarkzp;

            /// <summary>
            /// Same 91-field layout as quarterblockbrowndark, with light in place of dark.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrownlight;

            /// <summary>
            /// Thirty inside fields, ordered as in the brown dark inside set.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrownlightinsidexn;

            public static ItemTypes.ItemType quarterblockbrownlightinsidexp;

            public static ItemTypes.ItemType quarterblockbrownlightinsidexpxn;

            public static ItemTypes.ItemType quarterblockbrownlightinsidexpxp;

            public static ItemTypes.ItemType quarterblockbrownlightinsidexpzn;

            public static ItemTypes.ItemType quarterblockbrownlightinsidexpzp;

            public static ItemTypes.ItemType quarterblockbrownlightinsidexnxn;

            public static ItemTypes.ItemType quarterblockbrownlightinsidexnxp;

            public static ItemTypes.ItemType quarterblockbrownlightinsidexnzn;

            public static ItemTypes.ItemType quarterblockbrownlightinsidexnzp;

            public static ItemTypes.ItemType quarterblockbrownlightinsideyn;

            public static ItemTypes.ItemType quarterblockbrownlightinsideyp;

            public static ItemTypes.ItemType quarterblockbrownlightinsideypxn;

            public static ItemTypes.ItemType quarterblockbrownlightinsideypxp;

            public static ItemTypes.ItemType quarterblockbrownlightinsideypzn;

            public static ItemTypes.ItemType quarterblockbrownlightinsideypzp;

            public static ItemTypes.ItemType quarterblockbrownlightinsideynxn;

            public static ItemTypes.ItemType quarterblockbrownlightinsideynxp;

            public static ItemTypes.ItemType quarterblockbrownlightinsideynzn;

            public static ItemTypes.ItemType quarterblockbrownlightinsideynzp;

            public static ItemTypes.ItemType quarterblockbrownlightinsidezn;

            public static ItemTypes.ItemType quarterblockbrownlightinsidezp;

            public static ItemTypes.ItemType quarterblockbrownlightinsidezpxn;

            public static ItemTypes.ItemType quarterblockbrownlightinsidezpxp;

            public static ItemTypes.ItemType quarterblockbrownlightinsidezpzn;

            public static ItemTypes.ItemType quarterblockbrownlightinsidezpzp;

            public static ItemTypes.ItemType quarterblockbrownlightinsideznxn;

            public static ItemTypes.ItemType quarterblockbrownlightinsideznxp;

            public static ItemTypes.ItemType quarterblockbrownlightinsideznzn;

            public static ItemTypes.ItemType quarterblockbrownlightinsideznzp;

            /// <summary>
            /// The item field for brown light, with no suffixed forms, between the inside and
            /// outside sets.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrownlightitem;

            /// <summary>
            /// Thirty outside fields in the same order as the inside set.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrownlightoutsidexn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidexp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidexpxn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidexpxp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidexpzn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidexpzp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidexnxn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidexnxp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidexnzn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidexnzp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideyn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideyp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideypxn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideypxp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideypzn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideypzp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideynxn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideynxp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideynzn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideynzp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidezn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidezp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidezpxn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidezpxp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidezpzn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsidezpzp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideznxn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideznxp;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideznzn;

            public static ItemTypes.ItemType quarterblockbrownlightoutsideznzp;

            /// <summary>
            /// Twenty side fields with no y suffix, as for brown dark.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrownlightsidexn;

            public static ItemTypes.ItemType quarterblockbrownlightsidexp;

            public static ItemTypes.ItemType quarterblockbrownlightsidexpxn;

            public static ItemTypes.ItemType quarterblockbrownlightsidexpxp;

            public static ItemTypes.ItemType quarterblockbrownlightsidexpzn;

            public static ItemTypes.ItemType quarterblockbrownlightsidexpzp;

            public static ItemTypes.ItemType quarterblockbrownlightsidexnxn;

            public static ItemTypes.ItemType quarterblockbrownlightsidexnxp;

            public static ItemTypes.ItemType quarterblockbrownlightsidexnzn;

            public static ItemTypes.ItemType quarterblockbrownlightsidexnzp;

            public static ItemTypes.ItemType quarterblockbrownlightsidezn;

            public static ItemTypes.ItemType quarterblockbrownlightsidezp;

            public static ItemTypes.ItemType quarterblockbrownlightsidezpxn;

            public static ItemTypes.ItemType quarterblockbrownlightsidezpxp;

            public static ItemTypes.ItemType quarterblockbrownlightsidezpzn;

            public static ItemTypes.ItemType quarterblockbrownlightsidezpzp;

            public static ItemTypes.ItemType quarterblockbrownlightsideznxn;

            public static ItemTypes.ItemType quarterblockbrownlightsideznxp;

            public static ItemTypes.ItemType quarterblockbrownlightsideznzn;

            public static ItemTypes.ItemType quarterblockbrownlightsideznzp;

            /// <summary>
            /// The nine base-name forms, as for brown dark.
            /// </summary>
            public static ItemTypes.ItemType quarterblockbrownlightxn;

            public static ItemTypes.ItemType quarterblockbrownlightxp;

            public static ItemTypes.ItemType quarterblockbrownlightyn;

            public static ItemTypes.ItemType quarterblockbrownlightynxn;

            public static ItemTypes.ItemType quarterblockbrownlightynxp;

            public static ItemTypes.ItemType quarterblockbrownlightynzn;

            public static ItemTypes.ItemType quarterblockbrownlightynzp;

            public static ItemTypes.ItemType quarterblockbrownlightzn;

            public static ItemTypes.ItemType quarterblockbrownlightzp;

            /// <summary>
            /// The dynamic set also has 91 fields but a different makeup. No field is named
            /// quarterblockdynamic alone and there is no side set. Instead the base name's suffixed
            /// forms use the full 30-suffix layout: 30 + 1 + 30 + 30 = 91.
            /// </summary>
            public static ItemTypes.ItemType quarterblockdynamicinsidexn;

            public static ItemTypes.ItemType quarterblockdynamicinsidexp;

            public static ItemTypes.ItemType quarterblockdynamicinsidexpxn;

            public static ItemTypes.ItemType quarterblockdynamicinsidexpxp;

            public static ItemTypes.ItemType quarterblockdynamicinsidexpzn;

            public static ItemTypes.ItemType quarterblockdynamicinsidexpzp;

            public static ItemTypes.ItemType quarterblockdynamicinsidexnxn;

            public static ItemTypes.ItemType quarterblockdynamicinsidexnxp;

            public static ItemTypes.ItemType quarterblockdynamicinsidexnzn;

            public static ItemTypes.ItemType quarterblockdynamicinsidexnzp;

            public static ItemTypes.ItemType quarterblockdynamicinsideyn;

            public static ItemTypes.ItemType quarterblockdynamicinsideyp;

            public static ItemTypes.ItemType quarterblockdynamicinsideypxn;

            public static ItemTypes.ItemType quarterblockdynamicinsideypxp;

            public static ItemTypes.ItemType quarterblockdynamicinsideypzn;

            public static ItemTypes.ItemType quarterblockdynamicinsideypzp;

            public static ItemTypes.ItemType quarterblockdynamicinsideynxn;

            public static ItemTypes.ItemType quarterblockdynamicinsideynxp;

            public static ItemTypes.ItemType quarterblockdynamicinsideynzn;

            public static ItemTypes.ItemType quarterblockdynamicinsideynzp;

            public static ItemTypes.ItemType quarterblockdynamicinsidezn;

            public static ItemTypes.ItemType quarterblockdynamicinsidezp;

            public static ItemTypes.ItemType quarterblockdynamicinsidezpxn;

            public static ItemTypes.ItemType quarterblockdynamicinsidezpxp;

            public static ItemTypes.ItemType quarterblockdynamicinsidezpzn;

            public static ItemTypes.ItemType quarterblockdynamicinsidezpzp;

            public static ItemTypes.ItemType quarterblockdynamicinsideznxn;

            public static ItemTypes.ItemType quarterblockdynamicinsideznxp;

            public static ItemTypes.ItemType quarterblockdynamicinsideznzn;

            public static ItemTypes.ItemType quarterblockdynamicinsideznzp;

            /// <summary>
            /// The dynamic item field, with no suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType quarterblockdynamicitem;

            /// <summary>
            /// Thirty outside fields in the inside-set order.
            /// </summary>
            public static ItemTypes.ItemType quarterblockdynamicoutsidexn;

            public static ItemTypes.ItemType quarterblockdynamicoutsidexp;

            public static ItemTypes.ItemType quarterblockdynamicoutsidexpxn;

            public static ItemTypes.ItemType quarterblockdynamicoutsidexpxp;

            public static ItemTypes.ItemType quarterblockdynamicoutsidexpzn;

            public static ItemTypes.ItemType quarterblockdynamicoutsidexpzp;

            public static ItemTypes.ItemType quarterblockdynamicoutsidexnxn;

            public static ItemTypes.ItemType quarterblockdynamicoutsidexnxp;

            public static ItemTypes.ItemType quarterblockdynamicoutsidexnzn;

            public static ItemTypes.ItemType quarterblockdynamicoutsidexnzp;

            public static ItemTypes.ItemType quarterblockdynamicoutsideyn;

            public static ItemTypes.ItemType quarterblockdynamicoutsideyp;

            public static ItemTypes.ItemType quarterblockdynamicoutsideypxn;

            public static ItemTypes.ItemType quarterblockdynamicoutsideypxp;

            public static ItemTypes.ItemType quarterblockdynamicoutsideypzn;

            public static ItemTypes.ItemType quarterblockdynamicoutsideypzp;

            public static ItemTypes.ItemType quarterblockdynamicoutsideynxn;

            public static ItemTypes.ItemType quarterblockdynamicoutsideynxp;

            public static ItemTypes.ItemType quarterblockdynamicoutsideynzn;

            public static ItemTypes.ItemType quarterblockdynamicoutsideynzp;

            public static ItemTypes.ItemType quarterblockdynamicoutsidezn;

            public static ItemTypes.ItemType quarterblockdynamicoutsidezp;

            public static ItemTypes.ItemType quarterblockdynamicoutsidezpxn;

            public static ItemTypes.ItemType quarterblockdynamicoutsidezpxp;

            public static ItemTypes.ItemType quarterblockdynamicoutsidezpzn;

            public static ItemTypes.ItemType quarterblockdynamicoutsidezpzp;

            public static ItemTypes.ItemType quarterblockdynamicoutsideznxn;

            public static ItemTypes.ItemType quarterblockdynamicoutsideznxp;

            public static ItemTypes.ItemType quarterblockdynamicoutsideznzn;

            public static ItemTypes.ItemType quarterblockdynamicoutsideznzp;

            /// <summary>
            /// Thirty suffixed forms of quarterblockdynamic, in the inside-set order. They include
            /// yp and the x and z two-part forms, which the brown and grey base-name sets do not.
            /// </summary>
            public static ItemTypes.ItemType quarterblockdynamicxn;

            public static ItemTypes.ItemType quarterblockdynamicxp;

            public static ItemTypes.ItemType quarterblockdynamicxpxn;

            public static ItemTypes.ItemType quarterblockdynamicxpxp;

            public static ItemTypes.ItemType quarterblockdynamicxpzn;

            public static ItemTypes.ItemType quarterblockdynamicxpzp;

            public static ItemTypes.ItemType quarterblockdynamicxnxn;

            public static ItemTypes.ItemType quarterblockdynamicxnxp;

            public static ItemTypes.ItemType quarterblockdynamicxnzn;

            public static ItemTypes.ItemType quarterblockdynamicxnzp;

            public static ItemTypes.ItemType quarterblockdynamicyn;

            public static ItemTypes.ItemType quarterblockdynamicyp;

            public static ItemTypes.ItemType quarterblockdynamicypxn;

            public static ItemTypes.ItemType quarterblockdynamicypxp;

            public static ItemTypes.ItemType quarterblockdynamicypzn;

            public static ItemTypes.ItemType quarterblockdynamicypzp;

            public static ItemTypes.ItemType quarterblockdynamicynxn;

            public static ItemTypes.ItemType quarterblockdynamicynxp;

            public static ItemTypes.ItemType quarterblockdynamicynzn;

            public static ItemTypes.ItemType quarterblockdynamicynzp;

            public static ItemTypes.ItemType quarterblockdynamiczn;

            public static ItemTypes.ItemType quarterblockdynamiczp;

            public static ItemTypes.ItemType quarterblockdynamiczpxn;

            public static ItemTypes.ItemType quarterblockdynamiczpxp;

            public static ItemTypes.ItemType quarterblockdynamiczpzn;

            public static ItemTypes.ItemType quarterblockdynamiczpzp;

            public static ItemTypes.ItemType quarterblockdynamicznxn;

            public static ItemTypes.ItemType quarterblockdynamicznxp;

            public static ItemTypes.ItemType quarterblockdynamicznzn;

            public static ItemTypes.ItemType quarterblockdynamicznzp;

            /// <summary>
            /// Same 91-field layout as the brown sets, with grey as the base name.
            /// </summary>
            public static ItemTypes.ItemType quarterblockgrey;

            public static ItemTypes.ItemType quarterblockgreyinsidexn;

            public static ItemTypes.ItemType quarterblockgreyinsidexp;

            public static ItemTypes.ItemType quarterblockgreyinsidexpxn;

            public static ItemTypes.ItemType quarterblockgreyinsidexpxp;

            public static ItemTypes.ItemType quarterblockgreyinsidexpzn;

            public static ItemTypes.ItemType quarterblockgreyinsidexpzp;

            public static ItemTypes.ItemType quarterblockgreyinsidexnxn;

            public static ItemTypes.ItemType quarterblockgreyinsidexnxp;

            public static ItemTypes.ItemType quarterblockgreyinsidexnzn;

            public static ItemTypes.ItemType quarterblockgreyinsidexnzp;

            public static ItemTypes.ItemType quarterblockgreyinsideyn;

            public static ItemTypes.ItemType quarterblockgreyinsideyp;

            public static ItemTypes.ItemType quarterblockgreyinsideypxn;

            public static ItemTypes.ItemType quarterblockgreyinsideypxp;

            public static ItemTypes.ItemType quarterblockgreyinsideypzn;

            public static ItemTypes.ItemType quarterblockgreyinsideypzp;

            public static ItemTypes.ItemType quarterblockgreyinsideynxn;

            public static ItemTypes.ItemType quarterblockgreyinsideynxp;

            public static ItemTypes.ItemType quarterblockgreyinsideynzn;

            public static ItemTypes.ItemType quarterblockgreyinsideynzp;

            public static ItemTypes.ItemType quarterblockgreyinsidezn;

            public static ItemTypes.ItemType quarterblockgreyinsidezp;

            public static ItemTypes.ItemType quarterblockgreyinsidezpxn;

            public static ItemTypes.ItemType quarterblockgreyinsidezpxp;

            public static ItemTypes.ItemType quarterblockgreyinsidezpzn;

            public static ItemTypes.ItemType quarterblockgreyinsidezpzp;

            public static ItemTypes.ItemType quarterblockgreyinsideznxn;

            public static ItemTypes.ItemType quarterblockgreyinsideznxp;

            public static ItemTypes.ItemType quarterblockgreyinsideznzn;

            public static ItemTypes.ItemType quarterblockgreyinsideznzp;

            /// <summary>
            /// The grey item field, with no suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType quarterblockgreyitem;

            /// <summary>
            /// Thirty outside fields for grey.
            /// </summary>
            public static ItemTypes.ItemType quarterblockgreyoutsidexn;

            public static ItemTypes.ItemType quarterblockgreyoutsidexp;

            public static ItemTypes.ItemType quarterblockgreyoutsidexpxn;

            public static ItemTypes.ItemType quarterblockgreyoutsidexpxp;

            public static ItemTypes.ItemType quarterblockgreyoutsidexpzn;

            public static ItemTypes.ItemType quarterblockgreyoutsidexpzp;

            public static ItemTypes.ItemType quarterblockgreyoutsidexnxn;

            public static ItemTypes.ItemType quarterblockgreyoutsidexnxp;

            public static ItemTypes.ItemType quarterblockgreyoutsidexnzn;

            public static ItemTypes.ItemType quarterblockgreyoutsidexnzp;

            public static ItemTypes.ItemType quarterblockgreyoutsideyn;

            public static ItemTypes.ItemType quarterblockgreyoutsideyp;

            public static ItemTypes.ItemType quarterblockgreyoutsideypxn;

            public static ItemTypes.ItemType quarterblockgreyoutsideypxp;

            public static ItemTypes.ItemType quarterblockgreyoutsideypzn;

            public static ItemTypes.ItemType quarterblockgreyoutsideypzp;

            public static ItemTypes.ItemType quarterblockgreyoutsideynxn;

            public static ItemTypes.ItemType quarterblockgreyoutsideynxp;

            public static ItemTypes.ItemType quarterblockgreyoutsideynzn;

            public static ItemTypes.ItemType quarterblockgreyoutsideynzp;

            public static ItemTypes.ItemType quarterblockgreyoutsidezn;

            public static ItemTypes.ItemType quarterblockgreyoutsidezp;

            public static ItemTypes.ItemType quarterblockgreyoutsidezpxn;

            public static ItemTypes.ItemType quarterblockgreyoutsidezpxp;

            public static ItemTypes.ItemType quarterblockgreyoutsidezpzn;

            public static ItemTypes.ItemType quarterblockgreyoutsidezpzp;

            public static ItemTypes.ItemType quarterblockgreyoutsideznxn;

            public static ItemTypes.ItemType quarterblockgreyoutsideznxp;

            public static ItemTypes.ItemType quarterblockgreyoutsideznzn;

            public static ItemTypes.ItemType quarterblockgreyoutsideznzp;

            /// <summary>
            /// Twenty grey side fields with no y suffix.
            /// </summary>
            public static ItemTypes.ItemType quarterblockgreysidexn;

            public static ItemTypes.ItemType quarterblockgreysidexp;

            public static ItemTypes.ItemType quarterblockgreysidexpxn;

            public static ItemTypes.ItemType quarterblockgreysidexpxp;

            public static ItemTypes.ItemType quarterblockgreysidexpzn;

            public static ItemTypes.ItemType quarterblockgreysidexpzp;

            public static ItemTypes.ItemType quarterblockgreysidexnxn;

            public static ItemTypes.ItemType quarterblockgreysidexnxp;

            public static ItemTypes.ItemType quarterblockgreysidexnzn;

            public static ItemTypes.ItemType quarterblockgreysidexnzp;

            public static ItemTypes.ItemType quarterblockgreysidezn;

            public static ItemTypes.ItemType quarterblockgreysidezp;

            public static ItemTypes.ItemType quarterblockgreysidezpxn;

            public static ItemTypes.ItemType quarterblockgreysidezpxp;

            public static ItemTypes.ItemType quarterblockgreysidezpzn;

            public static ItemTypes.ItemType quarterblockgreysidezpzp;

            public static ItemTypes.ItemType quarterblockgreysideznxn;

            public static ItemTypes.ItemType quarterblockgreysideznxp;

            public static ItemTypes.ItemType quarterblockgreysideznzn;

            public static ItemTypes.ItemType quarterblockgreysideznzp;

            /// <summary>
            /// The nine grey base-name forms, the last of the 4 × 91 = 364 quarterblock fields.
            /// </summary>
            public static ItemTypes.ItemType quarterblockgreyxn;

            public static ItemTypes.ItemType quarterblockgreyxp;

            public static ItemTypes.ItemType quarterblockgreyyn;

            public static ItemTypes.ItemType quarterblockgreyynxn;

            public static ItemTypes.ItemType quarterblockgreyynxp;

            public static ItemTypes.ItemType quarterblockgreyynzn;

            public static ItemTypes.ItemType quarterblockgreyynzp;

            public static ItemTypes.ItemType quarterblockgreyzn;

            public static ItemTypes.ItemType quarterblockgreyzp;

            /// <summary>
            /// Ten fields: railgate and railgateopen, each with four suffixed forms. The open set
            /// comes first because 'o' sorts before 'x'.
            /// </summary>
            public static ItemTypes.ItemType railgate;

            public static ItemTypes.ItemType railgateopen;

            public static ItemTypes.ItemType railgateopenxn;

            public static ItemTypes.ItemType railgateopenxp;

            public static ItemTypes.ItemType railgateopenzn;

            public static ItemTypes.ItemType railgateopenzp;

            public static ItemTypes.ItemType railgatexn;

            public static ItemTypes.ItemType railgatexp;

            public static ItemTypes.ItemType railgatezn;

            public static ItemTypes.ItemType railgatezp;

            public static ItemTypes.ItemType railitem;

            public static ItemTypes.ItemType rawfish;

            public static ItemTypes.ItemType rawmeat;

            /// <summary>
            /// Five fields in the alarmbell shape, for researcherdesk.
            /// </summary>
            public static ItemTypes.ItemType researcherdesk;

            public static ItemTypes.ItemType researcherdeskxn;

            public static ItemTypes.ItemType researcherdeskxp;

            public static ItemTypes.ItemType researcherdeskzn;

            public static ItemTypes.ItemType researcherdeskzp;

            /// <summary>
            /// Ninety fields: eighteen names, each with xn, xp, zn and zp, 18 × 5 = 90. Besides
            /// roofplanks itself, the names end in diagonal, diagonalboth, diagonalflip,
            /// diagonalmid, insidecornera, insidecornerb, outsidecornera, outsidecornerb, v270,
            /// v360, v90a, v90b, vback, vboth, vfront, vmid and vsolo. The roofstraw group and both
            /// rooftiled sets repeat these seventeen endings.
            /// </summary>
            public static ItemTypes.ItemType roofplanks;

            /// <summary>
            /// roofplanksdiagonal's own suffixed forms come after its both, flip and mid variants,
            /// because 'b', 'f' and 'm' sort before 'x'.
            /// </summary>
            public static ItemTypes.ItemType roofplanksdiagonal;

            public static ItemTypes.ItemType roofplanksdiagonalboth;

            public static ItemTypes.ItemType roofplanksdiagonalbothxn;

            public static ItemTypes.ItemType roofplanksdiagonalbothxp;

            public static ItemTypes.ItemType roofplanksdiagonalbothzn;

            public static ItemTypes.ItemType roofplanksdiagonalbothzp;

            public static ItemTypes.ItemType roofplanksdiagonalflip;

            public static ItemTypes.ItemType roofplanksdiagonalflipxn;

            public static ItemTypes.ItemType roofplanksdiagonalflipxp;

            public static ItemTypes.ItemType roofplanksdiagonalflipzn;

            public static ItemTypes.ItemType roofplanksdiagonalflipzp;

            public static ItemTypes.ItemType roofplanksdiagonalmid;

            public static ItemTypes.ItemType roofplanksdiagonalmidxn;

            public static ItemTypes.ItemType roofplanksdiagonalmidxp;

            public static ItemTypes.ItemType roofplanksdiagonalmidzn;

            public static ItemTypes.ItemType roofplanksdiagonalmidzp;

            public static ItemTypes.ItemType roofplanksdiagonalxn;

            public static ItemTypes.ItemType roofplanksdiagonalxp;

            public static ItemTypes.ItemType roofplanksdiagonalzn;

            public static ItemTypes.ItemType roofplanksdiagonalzp;

            public static ItemTypes.ItemType roofplanksinsidecornera;

            public static ItemTypes.ItemType roofplanksinsidecorneraxn;

            public static ItemTypes.ItemType roofplanksinsidecorneraxp;

            public static ItemTypes.ItemType roofplanksinsidecornerazn;

            public static ItemTypes.ItemType roofplanksinsidecornerazp;

            public static ItemTypes.ItemType roofplanksinsidecornerb;

            public static ItemTypes.ItemType roofplanksinsidecornerbxn;

            public static ItemTypes.ItemType roofplanksinsidecornerbxp;

            public static ItemTypes.ItemType roofplanksinsidecornerbzn;

            public static ItemTypes.ItemType roofplanksinsidecornerbzp;

            public static ItemTypes.ItemType roofplanksoutsidecornera;

            public static ItemTypes.ItemType roofplanksoutsidecorneraxn;

            public static ItemTypes.ItemType roofplanksoutsidecorneraxp;

            public static ItemTypes.ItemType roofplanksoutsidecornerazn;

            public static ItemTypes.ItemType roofplanksoutsidecornerazp;

            public static ItemTypes.ItemType roofplanksoutsidecornerb;

            public static ItemTypes.ItemType roofplanksoutsidecornerbxn;

            public static ItemTypes.ItemType roofplanksoutsidecornerbxp;

            public static ItemTypes.ItemType roofplanksoutsidecornerbzn;

            public static ItemTypes.ItemType roofplanksoutsidecornerbzp;

            /// <summary>
            /// Digits sort before letters, so v270, v360, v90a and v90b precede vback to vsolo.
            /// v90a follows v360 because '9' sorts after '3'.
            /// </summary>
            public static ItemTypes.ItemType roofplanksv270;

            public static ItemTypes.ItemType roofplanksv270xn;

            public static ItemTypes.ItemType roofplanksv270xp;

            public static ItemTypes.ItemType roofplanksv270zn;

            public static ItemTypes.ItemType roofplanksv270zp;

            public static ItemTypes.ItemType roofplanksv360;

            public static ItemTypes.ItemType roofplanksv360xn;

            public static ItemTypes.ItemType roofplanksv360xp;

            public static ItemTypes.ItemType roofplanksv360zn;

            public static ItemTypes.ItemType roofplanksv360zp;

            public static ItemTypes.ItemType roofplanksv90a;

            public static ItemTypes.ItemType roofplanksv90axn;

            public static ItemTypes.ItemType roofplanksv90axp;

            public static ItemTypes.ItemType roofplanksv90azn;

            public static ItemTypes.ItemType roofplanksv90azp;

            public static ItemTypes.ItemType roofplanksv90b;

            public static ItemTypes.ItemType roofplanksv90bxn;

            public static ItemTypes.ItemType roofplanksv90bxp;

            public static ItemTypes.ItemType roofplanksv90bzn;

            public static ItemTypes.ItemType roofplanksv90bzp;

            public static ItemTypes.ItemType roofplanksvback;

            public static ItemTypes.ItemType roofplanksvbackxn;

            public static ItemTypes.ItemType roofplanksvbackxp;

            public static ItemTypes.ItemType roofplanksvbackzn;

            public static ItemTypes.ItemType roofplanksvbackzp;

            public static ItemTypes.ItemType roofplanksvboth;

            public static ItemTypes.ItemType roofplanksvbothxn;

            public static ItemTypes.ItemType roofplanksvbothxp;

            public static ItemTypes.ItemType roofplanksvbothzn;

            public static ItemTypes.ItemType roofplanksvbothzp;

            public static ItemTypes.ItemType roofplanksvfront;

            public static ItemTypes.ItemType roofplanksvfrontxn;

            public static ItemTypes.ItemType roofplanksvfrontxp;

            public static ItemTypes.ItemType roofplanksvfrontzn;

            public static ItemTypes.ItemType roofplanksvfrontzp;

            public static ItemTypes.ItemType roofplanksvmid;

            public static ItemTypes.ItemType roofplanksvmidxn;

            public static ItemTypes.ItemType roofplanksvmidxp;

            public static ItemTypes.ItemType roofplanksvmidzn;

            public static ItemTypes.ItemType roofplanksvmidzp;

            public static ItemTypes.ItemType roofplanksvsolo;

            public static ItemTypes.ItemType roofplanksvsoloxn;

            public static ItemTypes.ItemType roofplanksvsoloxp;

            public static ItemTypes.ItemType roofplanksvsolozn;

            public static ItemTypes.ItemType roofplanksvsolozp;

            /// <summary>
            /// The base name's own four suffixed forms close the roofplanks group.
            /// </summary>
            public static ItemTypes.ItemType roofplanksxn;

            public static ItemTypes.ItemType roofplanksxp;

            public static ItemTypes.ItemType roofplankszn;

            public static ItemTypes.ItemType roofplankszp;

            /// <summary>
            /// Ninety fields with the same eighteen names as roofplanks, with straw in place of
            /// planks.
            /// </summary>
            public static ItemTypes.ItemType roofstraw;

            public static ItemTypes.ItemType roofstrawdiagonal;

            public static ItemTypes.ItemType roofstrawdiagonalboth;

            public static ItemTypes.ItemType roofstrawdiagonalbothxn;

            public static ItemTypes.ItemType roofstrawdiagonalbothxp;

            public static ItemTypes.ItemType roofstrawdiagonalbothzn;

            public static ItemTypes.ItemType roofstrawdiagonalbothzp;

            public static ItemTypes.ItemType roofstrawdiagonalflip;

            public static ItemTypes.ItemType roofstrawdiagonalflipxn;

            public static ItemTypes.ItemType roofstrawdiagonalflipxp;

            public static ItemTypes.ItemType roofstrawdiagonalflipzn;

            public static ItemTypes.ItemType roofstrawdiagonalflipzp;

            public static ItemTypes.ItemType roofstrawdiagonalmid;

            public static ItemTypes.ItemType roofstrawdiagonalmidxn;

            public static ItemTypes.ItemType roofstrawdiagonalmidxp;

            public static ItemTypes.ItemType roofstrawdiagonalmidzn;

            public static ItemTypes.ItemType roofstrawdiagonalmidzp;

            public static ItemTypes.ItemType roofstrawdiagonalxn;

            public static ItemTypes.ItemType roofstrawdiagonalxp;

            public static ItemTypes.ItemType roofstrawdiagonalzn;

            public static ItemTypes.ItemType roofstrawdiagonalzp;

            public static ItemTypes.ItemType roofstrawinsidecornera;

            public static ItemTypes.ItemType roofstrawinsidecorneraxn;

            public static ItemTypes.ItemType roofstrawinsidecorneraxp;

            public static ItemTypes.ItemType roofstrawinsidecornerazn;

            public static ItemTypes.ItemType roofstrawinsidecornerazp;

            public static ItemTypes.ItemType roofstrawinsidecornerb;

            public static ItemTypes.ItemType roofstrawinsidecornerbxn;

            public static ItemTypes.ItemType roofstrawinsidecornerbxp;

            public static ItemTypes.ItemType roofstrawinsidecornerbzn;

            public static ItemTypes.ItemType roofstrawinsidecornerbzp;

            public static ItemTypes.ItemType roofstrawoutsidecornera;

            public static ItemTypes.ItemType roofstrawoutsidecorneraxn;

            public static ItemTypes.ItemType roofstrawoutsidecorneraxp;

            public static ItemTypes.ItemType roofstrawoutsidecornerazn;

            public static ItemTypes.ItemType roofstrawoutsidecornerazp;

            public static ItemTypes.ItemType roofstrawoutsidecornerb;

            public static ItemTypes.ItemType roofstrawoutsidecornerbxn;

            public static ItemTypes.ItemType roofstrawoutsidecornerbxp;

            public static ItemTypes.ItemType roofstrawoutsidecornerbzn;

            public static ItemTypes.ItemType roofstrawoutsidecornerbzp;

            public static ItemTypes.ItemType roofstrawv270;

            public static ItemTypes.ItemType roofstrawv270xn;

            public static ItemTypes.ItemType roofstrawv270xp;

            public static ItemTypes.ItemType roofstrawv270zn;

            public static ItemTypes.ItemType roofstrawv270zp;

            public static ItemTypes.ItemType roofstrawv360;

            public static ItemTypes.ItemType roofstrawv360xn;

            public static ItemTypes.ItemType roofstrawv360xp;

            public static ItemTypes.ItemType roofstrawv360zn;

            public static ItemTypes.ItemType roofstrawv360zp;

            public static ItemTypes.ItemType roofstrawv90a;

            public static ItemTypes.ItemType roofstrawv90axn;

            public static ItemTypes.ItemType roofstrawv90axp;

            public static ItemTypes.ItemType roofstrawv90azn;

            public static ItemTypes.ItemType roofstrawv90azp;

            public static ItemTypes.ItemType roofstrawv90b;

            public static ItemTypes.ItemType roofstrawv90bxn;

            public static ItemTypes.ItemType roofstrawv90bxp;

            public static ItemTypes.ItemType roofstrawv90bzn;

            public static ItemTypes.ItemType roofstrawv90bzp;

            public static ItemTypes.ItemType roofstrawvback;

            public static ItemTypes.ItemType roofstrawvbackxn;

            public static ItemTypes.ItemType roofstrawvbackxp;

            public static ItemTypes.ItemType roofstrawvbackzn;

            public static ItemTypes.ItemType roofstrawvbackzp;

            public static ItemTypes.ItemType roofstrawvboth;

            public static ItemTypes.ItemType roofstrawvbothxn;

            public static ItemTypes.ItemType roofstrawvbothxp;

            public static ItemTypes.ItemType roofstrawvbothzn;

            public static ItemTypes.ItemType roofstrawvbothzp;

            public static ItemTypes.ItemType roofstrawvfront;

            public static ItemTypes.ItemType roofstrawvfrontxn;

            public static ItemTypes.ItemType roofstrawvfrontxp;

            public static ItemTypes.ItemType roofstrawvfrontzn;

            public static ItemTypes.ItemType roofstrawvfrontzp;

            public static ItemTypes.ItemType roofstrawvmid;

            public static ItemTypes.ItemType roofstrawvmidxn;

            public static ItemTypes.ItemType roofstrawvmidxp;

            public static ItemTypes.ItemType roofstrawvmidzn;

            public static ItemTypes.ItemType roofstrawvmidzp;

            public static ItemTypes.ItemType roofstrawvsolo;

            public static ItemTypes.ItemType roofstrawvsoloxn;

            public static ItemTypes.ItemType roofstrawvsoloxp;

            public static ItemTypes.ItemType roofstrawvsolozn;

            public static ItemTypes.ItemType roofstrawvsolozp;

            public static ItemTypes.ItemType roofstrawxn;

            public static ItemTypes.ItemType roofstrawxp;

            public static ItemTypes.ItemType roofstrawzn;

            public static ItemTypes.ItemType roofstrawzp;

            /// <summary>
            /// rooftiled has the same 90-field layout, but only this base field comes before the
            /// ninety rooftiledblue fields. Its other 89 follow them, starting at
            /// rooftileddiagonal, because 'b' sorts before 'd'.
            /// </summary>
            public static ItemTypes.ItemType rooftiled;

            /// <summary>
            /// Ninety fields in the roofplanks layout. The colour sits between rooftiled and the
            /// ending (rooftiledbluediagonalxn), and blue is the only coloured rooftiled set.
            /// </summary>
            public static ItemTypes.ItemType rooftiledblue;

            public static ItemTypes.ItemType rooftiledbluediagonal;

            public static ItemTypes.ItemType rooftiledbluediagonalboth;

            public static ItemTypes.ItemType rooftiledbluediagonalbothxn;

            public static ItemTypes.ItemType rooftiledbluediagonalbothxp;

            public static ItemTypes.ItemType rooftiledbluediagonalbothzn;

            public static ItemTypes.ItemType rooftiledbluediagonalbothzp;

            public static ItemTypes.ItemType rooftiledbluediagonalflip;

            public static ItemTypes.ItemType rooftiledbluediagonalflipxn;

            public static ItemTypes.ItemType rooftiledbluediagonalflipxp;

            public static ItemTypes.ItemType rooftiledbluediagonalflipzn;

            public static ItemTypes.ItemType rooftiledbluediagonalflipzp;

            public static ItemTypes.ItemType rooftiledbluediagonalmid;

            public static ItemTypes.ItemType rooftiledbluediagonalmidxn;

            public static ItemTypes.ItemType rooftiledbluediagonalmidxp;

            public static ItemTypes.ItemType rooftiledbluediagonalmidzn;

            public static ItemTypes.ItemType rooftiledbluediagonalmidzp;

            public static ItemTypes.ItemType rooftiledbluediagonalxn;

            public static ItemTypes.ItemType rooftiledbluediagonalxp;

            public static ItemTypes.ItemType rooftiledbluediagonalzn;

            public static ItemTypes.ItemType rooftiledbluediagonalzp;

            public static ItemTypes.ItemType rooftiledblueinsidecornera;

            public static ItemTypes.ItemType rooftiledblueinsidecorneraxn;

            public static ItemTypes.ItemType rooftiledblueinsidecorneraxp;

            public static ItemTypes.ItemType rooftiledblueinsidecornerazn;

            public static ItemTypes.ItemType rooftiledblueinsidecornerazp;

            public static ItemTypes.ItemType rooftiledblueinsidecornerb;

            public static ItemTypes.ItemType rooftiledblueinsidecornerbxn;

            public static ItemTypes.ItemType rooftiledblueinsidecornerbxp;

            public static ItemTypes.ItemType rooftiledblueinsidecornerbzn;

            public static ItemTypes.ItemType rooftiledblueinsidecornerbzp;

            public static ItemTypes.ItemType rooftiledblueoutsidecornera;

            public static ItemTypes.ItemType rooftiledblueoutsidecorneraxn;

            public static ItemTypes.ItemType rooftiledblueoutsidecorneraxp;

            public static ItemTypes.ItemType rooftiledblueoutsidecornerazn;

            public static ItemTypes.ItemType rooftiledblueoutsidecornerazp;

            public static ItemTypes.ItemType rooftiledblueoutsidecornerb;

            public static ItemTypes.ItemType rooftiledblueoutsidecornerbxn;

            public static ItemTypes.ItemType rooftiledblueoutsidecornerbxp;

            public static ItemTypes.ItemType rooftiledblueoutsidecornerbzn;

            public static ItemTypes.ItemType rooftiledblueoutsidecornerbzp;

            public static ItemTypes.ItemType rooftiledbluev270;

            public static ItemTypes.ItemType rooftiledbluev270xn;

            public static ItemTypes.ItemType rooftiledbluev270xp;

            public static ItemTypes.ItemType rooftiledbluev270zn;

            public static ItemTypes.ItemType rooftiledbluev270zp;

            public static ItemTypes.ItemType rooftiledbluev360;

            public static ItemTypes.ItemType rooftiledbluev360xn;

            public static ItemTypes.ItemType rooftiledbluev360xp;

            public static ItemTypes.ItemType rooftiledbluev360zn;

            public static ItemTypes.ItemType rooftiledbluev360zp;

            public static ItemTypes.ItemType rooftiledbluev90a;

            public static ItemTypes.ItemType rooftiledbluev90axn;

            public static ItemTypes.ItemType rooftiledbluev90axp;

            public static ItemTypes.ItemType rooftiledbluev90azn;

            public static ItemTypes.ItemType rooftiledbluev90azp;

            public static ItemTypes.ItemType rooftiledbluev90b;

            public static ItemTypes.ItemType rooftiledbluev90bxn;

            public static ItemTypes.ItemType rooftiledbluev90bxp;

            public static ItemTypes.ItemType rooftiledbluev90bzn;

            public static ItemTypes.ItemType rooftiledbluev90bzp;

            public static ItemTypes.ItemType rooftiledbluevback;

            public static ItemTypes.ItemType rooftiledbluevbackxn;

            public static ItemTypes.ItemType rooftiledbluevbackxp;

            public static ItemTypes.ItemType rooftiledbluevbackzn;

            public static ItemTypes.ItemType rooftiledbluevbackzp;

            public static ItemTypes.ItemType rooftiledbluevboth;

            public static ItemTypes.ItemType rooftiledbluevbothxn;

            public static ItemTypes.ItemType rooftiledbluevbothxp;

            public static ItemTypes.ItemType rooftiledbluevbothzn;

            public static ItemTypes.ItemType rooftiledbluevbothzp;

            public static ItemTypes.ItemType rooftiledbluevfront;

            public static ItemTypes.ItemType rooftiledbluevfrontxn;

            public static ItemTypes.ItemType rooftiledbluevfrontxp;

            public static ItemTypes.ItemType rooftiledbluevfrontzn;

            public static ItemTypes.ItemType rooftiledbluevfrontzp;

            public static ItemTypes.ItemType rooftiledbluevmid;

            public static ItemTypes.ItemType rooftiledbluevmidxn;

            public static ItemTypes.ItemType rooftiledbluevmidxp;

            public static ItemTypes.ItemType rooftiledbluevmidzn;

            public static ItemTypes.ItemType rooftiledbluevmidzp;

            public static ItemTypes.ItemType rooftiledbluevsolo;

            public static ItemTypes.ItemType rooftiledbluevsoloxn;

            public static ItemTypes.ItemType rooftiledbluevsoloxp;

            public static ItemTypes.ItemType rooftiledbluevsolozn;

            public static ItemTypes.ItemType rooftiledbluevsolozp;

            public static ItemTypes.ItemType rooftiledbluexn;

            public static ItemTypes.ItemType rooftiledbluexp;

            public static ItemTypes.ItemType rooftiledbluezn;

            public static ItemTypes.ItemType rooftiledbluezp;

            /// <summary>
            /// The remaining 89 fields of the plain rooftiled set, in the roofplanks order.
            /// </summary>
            public static ItemTypes.ItemType rooftileddiagonal;

            public static ItemTypes.ItemType rooftileddiagonalboth;

            public static ItemTypes.ItemType rooftileddiagonalbothxn;

            public static ItemTypes.ItemType rooftileddiagonalbothxp;

            public static ItemTypes.ItemType rooftileddiagonalbothzn;

            public static ItemTypes.ItemType rooftileddiagonalbothzp;

            public static ItemTypes.ItemType rooftileddiagonalflip;

            public static ItemTypes.ItemType rooftileddiagonalflipxn;

            public static ItemTypes.ItemType rooftileddiagonalflipxp;

            public static ItemTypes.ItemType rooftileddiagonalflipzn;

            public static ItemTypes.ItemType rooftileddiagonalflipzp;

            public static ItemTypes.ItemType rooftileddiagonalmid;

            public static ItemTypes.ItemType rooftileddiagonalmidxn;

            public static ItemTypes.ItemType rooftileddiagonalmidxp;

            public static ItemTypes.ItemType rooftileddiagonalmidzn;

            public static ItemTypes.ItemType rooftileddiagonalmidzp;

            public static ItemTypes.ItemType rooftileddiagonalxn;

            public static ItemTypes.ItemType rooftileddiagonalxp;

            public static ItemTypes.ItemType rooftileddiagonalzn;

            public static ItemTypes.ItemType rooftileddiagonalzp;

            public static ItemTypes.ItemType rooftiledinsidecornera;

            public static ItemTypes.ItemType rooftiledinsidecorneraxn;

            public static ItemTypes.ItemType rooftiledinsidecorneraxp;

            public static ItemTypes.ItemType rooftiledinsidecornerazn;

            public static ItemTypes.ItemType rooftiledinsidecornerazp;

            public static ItemTypes.ItemType rooftiledinsidecornerb;

            public static ItemTypes.ItemType rooftiledinsidecornerbxn;

            public static ItemTypes.ItemType rooftiledinsidecornerbxp;

            public static ItemTypes.ItemType rooftiledinsidecornerbzn;

            public static ItemTypes.ItemType rooftiledinsidecornerbzp;

            public static ItemTypes.ItemType rooftiledoutsidecornera;

            public static ItemTypes.ItemType rooftiledoutsidecorneraxn;

            public static ItemTypes.ItemType rooftiledoutsidecorneraxp;

            public static ItemTypes.ItemType rooftiledoutsidecornerazn;

            public static ItemTypes.ItemType rooftiledoutsidecornerazp;

            public static ItemTypes.ItemType rooftiledoutsidecornerb;

            public static ItemTypes.ItemType rooftiledoutsidecornerbxn;

            public static ItemTypes.ItemType rooftiledoutsidecornerbxp;

            public static ItemTypes.ItemType rooftiledoutsidecornerbzn;

            public static ItemTypes.ItemType rooftiledoutsidecornerbzp;

            public static ItemTypes.ItemType rooftiledv270;

            public static ItemTypes.ItemType rooftiledv270xn;

            public static ItemTypes.ItemType rooftiledv270xp;

            public static ItemTypes.ItemType rooftiledv270zn;

            public static ItemTypes.ItemType rooftiledv270zp;

            public static ItemTypes.ItemType rooftiledv360;

            public static ItemTypes.ItemType rooftiledv360xn;

            public static ItemTypes.ItemType rooftiledv360xp;

            public static ItemTypes.ItemType rooftiledv360zn;

            public static ItemTypes.ItemType rooftiledv360zp;

            public static ItemTypes.ItemType rooftiledv90a;

            public static ItemTypes.ItemType rooftiledv90axn;

            public static ItemTypes.ItemType rooftiledv90axp;

            public static ItemTypes.ItemType rooftiledv90azn;

            public static ItemTypes.ItemType rooftiledv90azp;

            public static ItemTypes.ItemType rooftiledv90b;

            public static ItemTypes.ItemType rooftiledv90bxn;

            public static ItemTypes.ItemType rooftiledv90bxp;

            public static ItemTypes.ItemType rooftiledv90bzn;

            public static ItemTypes.ItemType rooftiledv90bzp;

            public static ItemTypes.ItemType rooftiledvback;

            public static ItemTypes.ItemType rooftiledvbackxn;

            public static ItemTypes.ItemType rooftiledvbackxp;

            public static ItemTypes.ItemType rooftiledvbackzn;

            public static ItemTypes.ItemType rooftiledvbackzp;

            public static ItemTypes.ItemType rooftiledvboth;

            public static ItemTypes.ItemType rooftiledvbothxn;

            public static ItemTypes.ItemType rooftiledvbothxp;

            public static ItemTypes.ItemType rooftiledvbothzn;

            public static ItemTypes.ItemType rooftiledvbothzp;

            public static ItemTypes.ItemType rooftiledvfront;

            public static ItemTypes.ItemType rooftiledvfrontxn;

            public static ItemTypes.ItemType rooftiledvfrontxp;

            public static ItemTypes.ItemType rooftiledvfrontzn;

            public static ItemTypes.ItemType rooftiledvfrontzp;

            public static ItemTypes.ItemType rooftiledvmid;

            public static ItemTypes.ItemType rooftiledvmidxn;

            public static ItemTypes.ItemType rooftiledvmidxp;

            public static ItemTypes.ItemType rooftiledvmidzn;

            public static ItemTypes.ItemType rooftiledvmidzp;

            public static ItemTypes.ItemType rooftiledvsolo;

            public static ItemTypes.ItemType rooftiledvsoloxn;

            public static ItemTypes.ItemType rooftiledvsoloxp;

            public static ItemTypes.ItemType rooftiledvsolozn;

            public static ItemTypes.ItemType rooftiledvsolozp;

            /// <summary>
            /// The plain rooftiled base name's four suffixed forms close the roof groups.
            /// </summary>
            public static ItemTypes.ItemType rooftiledxn;

            public static ItemTypes.ItemType rooftiledxp;

            public static ItemTypes.ItemType rooftiledzn;

            public static ItemTypes.ItemType rooftiledzp;

            /// <summary>
            /// Four rooftool names, none with suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType rooftool;

            public static ItemTypes.ItemType rooftoolblue;

            public static ItemTypes.ItemType rooftoolplanks;

            public static ItemTypes.ItemType rooftoolstraw;

            public static ItemTypes.ItemType rope;

            /// <summary>
            /// Five fields in the alarmbell shape, for ropebench.
            /// </summary>
            public static ItemTypes.ItemType ropebench;

            public static ItemTypes.ItemType ropebenchxn;

            public static ItemTypes.ItemType ropebenchxp;

            public static ItemTypes.ItemType ropebenchzn;

            public static ItemTypes.ItemType ropebenchzp;

            /// <summary>
            /// Four fields: ropetrap, its _loaded and _partial forms, and ropetrapammo.
            /// </summary>
            public static ItemTypes.ItemType ropetrap;

            public static ItemTypes.ItemType ropetrap_loaded;

            public static ItemTypes.ItemType ropetrap_partial;

            public static ItemTypes.ItemType ropetrapammo;

            public static ItemTypes.ItemType saltpeter;

            public static ItemTypes.ItemType sanctifiedbreadmeal;

            public static ItemTypes.ItemType sanctifiedchickenmeal;

            /// <summary>
            /// Five fields in the alarmbell shape, for sanctifiedhouse.
            /// </summary>
            public static ItemTypes.ItemType sanctifiedhouse;

            public static ItemTypes.ItemType sanctifiedhousexn;

            public static ItemTypes.ItemType sanctifiedhousexp;

            public static ItemTypes.ItemType sanctifiedhousezn;

            public static ItemTypes.ItemType sanctifiedhousezp;

            public static ItemTypes.ItemType sanctifiedporridge;

            /// <summary>
            /// Five fields in the alarmbell shape, for sanctifiertable.
            /// </summary>
            public static ItemTypes.ItemType sanctifiertable;

            public static ItemTypes.ItemType sanctifiertablexn;

            public static ItemTypes.ItemType sanctifiertablexp;

            public static ItemTypes.ItemType sanctifiertablezn;

            public static ItemTypes.ItemType sanctifiertablezp;

            public static ItemTypes.ItemType sand;

            /// <summary>
            /// Nine sapling fields. Each psapling name above matches one of these with the p
            /// dropped. Only the plain sapling has no psapling partner.
            /// </summary>
            public static ItemTypes.ItemType sapling;

            public static ItemTypes.ItemType saplingcherry;

            public static ItemTypes.ItemType saplingdark;

            public static ItemTypes.ItemType saplingfallorange;

            public static ItemTypes.ItemType saplingfallred;

            public static ItemTypes.ItemType saplingfallyellow;

            public static ItemTypes.ItemType saplinglight;

            public static ItemTypes.ItemType saplingtaiga;

            public static ItemTypes.ItemType saplingtemperate;

            public static ItemTypes.ItemType scientificnote;

            /// <summary>
            /// Five fields in the alarmbell shape, for scribedesk.
            /// </summary>
            public static ItemTypes.ItemType scribedesk;

            public static ItemTypes.ItemType scribedeskxn;

            public static ItemTypes.ItemType scribedeskxp;

            public static ItemTypes.ItemType scribedeskzn;

            public static ItemTypes.ItemType scribedeskzp;

            public static ItemTypes.ItemType scrollofknowledge;

            /// <summary>
            /// Twenty fields in the bookcase layout: scrollshelf, scrollshelf1, scrollshelf2 and
            /// scrollshelffilled, each with four suffixed forms, the plain name's forms last.
            /// </summary>
            public static ItemTypes.ItemType scrollshelf;

            public static ItemTypes.ItemType scrollshelf1;

            public static ItemTypes.ItemType scrollshelf1xn;

            public static ItemTypes.ItemType scrollshelf1xp;

            public static ItemTypes.ItemType scrollshelf1zn;

            public static ItemTypes.ItemType scrollshelf1zp;

            public static ItemTypes.ItemType scrollshelf2;

            public static ItemTypes.ItemType scrollshelf2xn;

            public static ItemTypes.ItemType scrollshelf2xp;

            public static ItemTypes.ItemType scrollshelf2zn;

            public static ItemTypes.ItemType scrollshelf2zp;

            public static ItemTypes.ItemType scrollshelffilled;

            public static ItemTypes.ItemType scrollshelffilledxn;

            public static ItemTypes.ItemType scrollshelffilledxp;

            public static ItemTypes.ItemType scrollshelffilledzn;

            public static ItemTypes.ItemType scrollshelffilledzp;

            public static ItemTypes.ItemType scrollshelfxn;

            public static ItemTypes.ItemType scrollshelfxp;

            public static ItemTypes.ItemType scrollshelfzn;

            public static ItemTypes.ItemType scrollshelfzp;

            /// <summary>
            /// Sixteen sign fields. signground, signroof and signwall each have four suffixed
            /// forms. signitem, declared among them, has none.
            /// </summary>
            public static ItemTypes.ItemType signground;

            public static ItemTypes.ItemType signgroundxn;

            public static ItemTypes.ItemType signgroundxp;

            public static ItemTypes.ItemType signgroundzn;

            public static ItemTypes.ItemType signgroundzp;

            public static ItemTypes.ItemType signitem;

            public static ItemTypes.ItemType signroof;

            public static ItemTypes.ItemType signroofxn;

            public static ItemTypes.ItemType signroofxp;

            public static ItemTypes.ItemType signroofzn;

            public static ItemTypes.ItemType signroofzp;

            public static ItemTypes.ItemType signwall;

            public static ItemTypes.ItemType signwallxn;

            public static ItemTypes.ItemType signwallxp;

            public static ItemTypes.ItemType signwallzn;

            public static ItemTypes.ItemType signwallzp;

            public static ItemTypes.ItemType silicasand;

            public static ItemTypes.ItemType skin;

            public static ItemTypes.ItemType sling;

            public static ItemTypes.ItemType slingbullet;

            public static ItemTypes.ItemType snow;

            /// <summary>
            /// Five fields in the alarmbell shape, for splittingstump.
            /// </summary>
            public static ItemTypes.ItemType splittingstump;

            public static ItemTypes.ItemType splittingstumpxn;

            public static ItemTypes.ItemType splittingstumpxp;

            public static ItemTypes.ItemType splittingstumpzn;

            public static ItemTypes.ItemType splittingstumpzp;

            /// <summary>
            /// Five fields in the alarmbell shape, for statisticsboard.
            /// </summary>
            public static ItemTypes.ItemType statisticsboard;

            public static ItemTypes.ItemType statisticsboardxn;

            public static ItemTypes.ItemType statisticsboardxp;

            public static ItemTypes.ItemType statisticsboardzn;

            public static ItemTypes.ItemType statisticsboardzp;

            public static ItemTypes.ItemType steelingot;

            /// <summary>
            /// The steel member of the lockbox families, five fields shaped like bronzelockbox.
            /// </summary>
            public static ItemTypes.ItemType steellockbox;

            public static ItemTypes.ItemType steellockboxxn;

            public static ItemTypes.ItemType steellockboxxp;

            public static ItemTypes.ItemType steellockboxzn;

            public static ItemTypes.ItemType steellockboxzp;

            public static ItemTypes.ItemType steelparts;

            public static ItemTypes.ItemType steeltools;

            public static ItemTypes.ItemType stoneblock;

            /// <summary>
            /// Five stonebricks fields, none with suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType stonebricks;

            public static ItemTypes.ItemType stonebricksblack;

            public static ItemTypes.ItemType stonebricksbrown;

            public static ItemTypes.ItemType stonebricksnew;

            public static ItemTypes.ItemType stonebrickswhite;

            /// <summary>
            /// Five fields in the alarmbell shape, for stonemasonworkbench.
            /// </summary>
            public static ItemTypes.ItemType stonemasonworkbench;

            public static ItemTypes.ItemType stonemasonworkbenchxn;

            public static ItemTypes.ItemType stonemasonworkbenchxp;

            public static ItemTypes.ItemType stonemasonworkbenchzn;

            public static ItemTypes.ItemType stonemasonworkbenchzp;

            public static ItemTypes.ItemType stonerubble;

            /// <summary>
            /// Five fields in the alarmbell shape, for stonestair.
            /// </summary>
            public static ItemTypes.ItemType stonestair;

            public static ItemTypes.ItemType stonestairxn;

            public static ItemTypes.ItemType stonestairxp;

            public static ItemTypes.ItemType stonestairzn;

            public static ItemTypes.ItemType stonestairzp;

            public static ItemTypes.ItemType stonetools;

            /// <summary>
            /// Five fields in the alarmbell shape, for stove.
            /// </summary>
            public static ItemTypes.ItemType stove;

            public static ItemTypes.ItemType stovexn;

            public static ItemTypes.ItemType stovexp;

            public static ItemTypes.ItemType stovezn;

            public static ItemTypes.ItemType stovezp;

            public static ItemTypes.ItemType straw;

            public static ItemTypes.ItemType sulfur;

            public static ItemTypes.ItemType tabletclay;

            public static ItemTypes.ItemType tabletwisdom;

            /// <summary>
            /// Five fields in the alarmbell shape, for tabulator.
            /// </summary>
            public static ItemTypes.ItemType tabulator;

            public static ItemTypes.ItemType tabulatorxn;

            public static ItemTypes.ItemType tabulatorxp;

            public static ItemTypes.ItemType tabulatorzn;

            public static ItemTypes.ItemType tabulatorzp;

            /// <summary>
            /// Five fields in the alarmbell shape, for tailorshop.
            /// </summary>
            public static ItemTypes.ItemType tailorshop;

            public static ItemTypes.ItemType tailorshopxn;

            public static ItemTypes.ItemType tailorshopxp;

            public static ItemTypes.ItemType tailorshopzn;

            public static ItemTypes.ItemType tailorshopzp;

            /// <summary>
            /// Five fields in the alarmbell shape, for tannertable.
            /// </summary>
            public static ItemTypes.ItemType tannertable;

            public static ItemTypes.ItemType tannertablexn;

            public static ItemTypes.ItemType tannertablexp;

            public static ItemTypes.ItemType tannertablezn;

            public static ItemTypes.ItemType tannertablezp;

            public static ItemTypes.ItemType tin;

            /// <summary>
            /// Five fields in the alarmbell shape, for tinkerertable.
            /// </summary>
            public static ItemTypes.ItemType tinkerertable;

            public static ItemTypes.ItemType tinkerertablexn;

            public static ItemTypes.ItemType tinkerertablexp;

            public static ItemTypes.ItemType tinkerertablezn;

            public static ItemTypes.ItemType tinkerertablezp;

            /// <summary>
            /// Seven fields: toolshop, toolshop2 and toolshop2hidden, plus the four suffixed forms
            /// of toolshop2 only.
            /// </summary>
            public static ItemTypes.ItemType toolshop;

            public static ItemTypes.ItemType toolshop2;

            public static ItemTypes.ItemType toolshop2hidden;

            public static ItemTypes.ItemType toolshop2xn;

            public static ItemTypes.ItemType toolshop2xp;

            public static ItemTypes.ItemType toolshop2zn;

            public static ItemTypes.ItemType toolshop2zp;

            /// <summary>
            /// Five fields in the alarmbell shape, for topdownviewtrigger.
            /// </summary>
            public static ItemTypes.ItemType topdownviewtrigger;

            public static ItemTypes.ItemType topdownviewtriggerxn;

            public static ItemTypes.ItemType topdownviewtriggerxp;

            public static ItemTypes.ItemType topdownviewtriggerzn;

            public static ItemTypes.ItemType topdownviewtriggerzp;

            /// <summary>
            /// Six fields. The torch group adds a yp form to xn, xp, zn and zp, placed in character
            /// order between xp and zn. It is the only single-suffix family outside the
            /// quarterblock sets with a y suffix.
            /// </summary>
            public static ItemTypes.ItemType torch;

            public static ItemTypes.ItemType torchxn;

            public static ItemTypes.ItemType torchxp;

            public static ItemTypes.ItemType torchyp;

            public static ItemTypes.ItemType torchzn;

            public static ItemTypes.ItemType torchzp;

            public static ItemTypes.ItemType trader;

            /// <summary>
            /// Five fields in the alarmbell shape, for trapfixer.
            /// </summary>
            public static ItemTypes.ItemType trapfixer;

            public static ItemTypes.ItemType trapfixerxn;

            public static ItemTypes.ItemType trapfixerxp;

            public static ItemTypes.ItemType trapfixerzn;

            public static ItemTypes.ItemType trapfixerzp;

            /// <summary>
            /// Four vial names, none with suffixed forms.
            /// </summary>
            public static ItemTypes.ItemType vialempty;

            public static ItemTypes.ItemType vialmineraloil;

            public static ItemTypes.ItemType vialnitricacid;

            public static ItemTypes.ItemType vialsulphuricacid;

            /// <summary>
            /// Twenty-five fields in the doorclosed layout: the base, four colours, and four
            /// suffixed forms of each.
            /// </summary>
            public static ItemTypes.ItemType wallflowerbox;

            public static ItemTypes.ItemType wallflowerboxblue;

            public static ItemTypes.ItemType wallflowerboxbluexn;

            public static ItemTypes.ItemType wallflowerboxbluexp;

            public static ItemTypes.ItemType wallflowerboxbluezn;

            public static ItemTypes.ItemType wallflowerboxbluezp;

            public static ItemTypes.ItemType wallflowerboxgreen;

            public static ItemTypes.ItemType wallflowerboxgreenxn;

            public static ItemTypes.ItemType wallflowerboxgreenxp;

            public static ItemTypes.ItemType wallflowerboxgreenzn;

            public static ItemTypes.ItemType wallflowerboxgreenzp;

            public static ItemTypes.ItemType wallflowerboxred;

            public static ItemTypes.ItemType wallflowerboxredxn;

            public static ItemTypes.ItemType wallflowerboxredxp;

            public static ItemTypes.ItemType wallflowerboxredzn;

            public static ItemTypes.ItemType wallflowerboxredzp;

            public static ItemTypes.ItemType wallflowerboxwhite;

            public static ItemTypes.ItemType wallflowerboxwhitexn;

            public static ItemTypes.ItemType wallflowerboxwhitexp;

            public static ItemTypes.ItemType wallflowerboxwhitezn;

            public static ItemTypes.ItemType wallflowerboxwhitezp;

            public static ItemTypes.ItemType wallflowerboxxn;

            public static ItemTypes.ItemType wallflowerboxxp;

            public static ItemTypes.ItemType wallflowerboxzn;

            public static ItemTypes.ItemType wallflowerboxzp;

            public static ItemTypes.ItemType water;

            /// <summary>
            /// Five fields in the alarmbell shape, for watergatherer.
            /// </summary>
            public static ItemTypes.ItemType watergatherer;

            public static ItemTypes.ItemType watergathererxn;

            public static ItemTypes.ItemType watergathererxp;

            public static ItemTypes.ItemType watergathererzn;

            public static ItemTypes.ItemType watergathererzp;

            /// <summary>
            /// Five fields in the alarmbell shape, for waterpump.
            /// </summary>
            public static ItemTypes.ItemType waterpump;

            public static ItemTypes.ItemType waterpumpxn;

            public static ItemTypes.ItemType waterpumpxp;

            public static ItemTypes.ItemType waterpumpzn;

            public static ItemTypes.ItemType waterpumpzp;

            /// <summary>
            /// Five fields in the alarmbell shape, for watersponge.
            /// </summary>
            public static ItemTypes.ItemType watersponge;

            public static ItemTypes.ItemType waterspongexn;

            public static ItemTypes.ItemType waterspongexp;

            public static ItemTypes.ItemType waterspongezn;

            public static ItemTypes.ItemType waterspongezp;

            /// <summary>
            /// wheat has four stage fields: wheatstage and wheatstage1 to wheatstage3, where the
            /// alkanet-style groups have two. wheatmeal and wheatporridge sit between wheat and
            /// wheatstage in character order.
            /// </summary>
            public static ItemTypes.ItemType wheat;

            public static ItemTypes.ItemType wheatmeal;

            public static ItemTypes.ItemType wheatporridge;

            public static ItemTypes.ItemType wheatstage;

            public static ItemTypes.ItemType wheatstage1;

            public static ItemTypes.ItemType wheatstage2;

            public static ItemTypes.ItemType wheatstage3;

            /// <summary>
            /// The window names cover 401 fields: window alone, then five 80-field sets, one plain
            /// and one each for blue, green, red and white: 1 + 5 × 80 = 401.
            /// </summary>
            public static ItemTypes.ItemType window;

            /// <summary>
            /// Each 80-field set holds sixteen names with xn, xp, zn and zp, 16 × 5. They are
            /// fourgap and full; onegap and threegap, each with down, left, right and up; twogap180
            /// and twogap180horizontal; and twogap90 with downleft, downright, upleft and upright.
            /// </summary>
            public static ItemTypes.ItemType windowbluefourgap;

            public static ItemTypes.ItemType windowbluefourgapxn;

            public static ItemTypes.ItemType windowbluefourgapxp;

            public static ItemTypes.ItemType windowbluefourgapzn;

            public static ItemTypes.ItemType windowbluefourgapzp;

            public static ItemTypes.ItemType windowbluefull;

            public static ItemTypes.ItemType windowbluefullxn;

            public static ItemTypes.ItemType windowbluefullxp;

            public static ItemTypes.ItemType windowbluefullzn;

            public static ItemTypes.ItemType windowbluefullzp;

            public static ItemTypes.ItemType windowblueonegapdown;

            public static ItemTypes.ItemType windowblueonegapdownxn;

            public static ItemTypes.ItemType windowblueonegapdownxp;

            public static ItemTypes.ItemType windowblueonegapdownzn;

            public static ItemTypes.ItemType windowblueonegapdownzp;

            public static ItemTypes.ItemType windowblueonegapleft;

            public static ItemTypes.ItemType windowblueonegapleftxn;

            public static ItemTypes.ItemType windowblueonegapleftxp;

            public static ItemTypes.ItemType windowblueonegapleftzn;

            public static ItemTypes.ItemType windowblueonegapleftzp;

            public static ItemTypes.ItemType windowblueonegapright;

            public static ItemTypes.ItemType windowblueonegaprightxn;

            public static ItemTypes.ItemType windowblueonegaprightxp;

            public static ItemTypes.ItemType windowblueonegaprightzn;

            public static ItemTypes.ItemType windowblueonegaprightzp;

            public static ItemTypes.ItemType windowblueonegapup;

            public static ItemTypes.ItemType windowblueonegapupxn;

            public static ItemTypes.ItemType windowblueonegapupxp;

            public static ItemTypes.ItemType windowblueonegapupzn;

            public static ItemTypes.ItemType windowblueonegapupzp;

            public static ItemTypes.ItemType windowbluethreegapdown;

            public static ItemTypes.ItemType windowbluethreegapdownxn;

            public static ItemTypes.ItemType windowbluethreegapdownxp;

            public static ItemTypes.ItemType windowbluethreegapdownzn;

            public static ItemTypes.ItemType windowbluethreegapdownzp;

            public static ItemTypes.ItemType windowbluethreegapleft;

            public static ItemTypes.ItemType windowbluethreegapleftxn;

            public static ItemTypes.ItemType windowbluethreegapleftxp;

            public static ItemTypes.ItemType windowbluethreegapleftzn;

            public static ItemTypes.ItemType windowbluethreegapleftzp;

            public static ItemTypes.ItemType windowbluethreegapright;

            public static ItemTypes.ItemType windowbluethreegaprightxn;

            public static ItemTypes.ItemType windowbluethreegaprightxp;

            public static ItemTypes.ItemType windowbluethreegaprightzn;

            public static ItemTypes.ItemType windowbluethreegaprightzp;

            public static ItemTypes.ItemType windowbluethreegapup;

            public static ItemTypes.ItemType windowbluethreegapupxn;

            public static ItemTypes.ItemType windowbluethreegapupxp;

            public static ItemTypes.ItemType windowbluethreegapupzn;

            public static ItemTypes.ItemType windowbluethreegapupzp;

            /// <summary>
            /// twogap180horizontal and its suffixed forms come between twogap180 and twogap180xn,
            /// because 'h' sorts before 'x'.
            /// </summary>
            public static ItemTypes.ItemType windowbluetwogap180;

            public static ItemTypes.ItemType windowbluetwogap180horizontal;

            public static ItemTypes.ItemType windowbluetwogap180horizontalxn;

            public static ItemTypes.ItemType windowbluetwogap180horizontalxp;

            public static ItemTypes.ItemType windowbluetwogap180horizontalzn;

            public static ItemTypes.ItemType windowbluetwogap180horizontalzp;

            public static ItemTypes.ItemType windowbluetwogap180xn;

            public static ItemTypes.ItemType windowbluetwogap180xp;

            public static ItemTypes.ItemType windowbluetwogap180zn;

            public static ItemTypes.ItemType windowbluetwogap180zp;

            public static ItemTypes.ItemType windowbluetwogap90downleft;

            public static ItemTypes.ItemType windowbluetwogap90downleftxn;

            public static ItemTypes.ItemType windowbluetwogap90downleftxp;

            public static ItemTypes.ItemType windowbluetwogap90downleftzn;

            public static ItemTypes.ItemType windowbluetwogap90downleftzp;

            public static ItemTypes.ItemType windowbluetwogap90downright;

            public static ItemTypes.ItemType windowbluetwogap90downrightxn;

            public static ItemTypes.ItemType windowbluetwogap90downrightxp;

            public static ItemTypes.ItemType windowbluetwogap90downrightzn;

            public static ItemTypes.ItemType windowbluetwogap90downrightzp;

            public static ItemTypes.ItemType windowbluetwogap90upleft;

            public static ItemTypes.ItemType windowbluetwogap90upleftxn;

            public static ItemTypes.ItemType windowbluetwogap90upleftxp;

            public static ItemTypes.ItemType windowbluetwogap90upleftzn;

            public static ItemTypes.ItemType windowbluetwogap90upleftzp;

            public static ItemTypes.ItemType windowbluetwogap90upright;

            public static ItemTypes.ItemType windowbluetwogap90uprightxn;

            public static ItemTypes.ItemType windowbluetwogap90uprightxp;

            public static ItemTypes.ItemType windowbluetwogap90uprightzn;

            public static ItemTypes.ItemType windowbluetwogap90uprightzp;

            /// <summary>
            /// The plain window set is not contiguous. Its fourgap and full names come here, and
            /// the green set follows because 'g' sorts between 'f' and 'o'. The plain onegap names
            /// come next, then the red set, then the plain threegap and twogap names, in runs of
            /// 10, 20 and 50 fields.
            /// </summary>
            public static ItemTypes.ItemType windowfourgap;

            public static ItemTypes.ItemType windowfourgapxn;

            public static ItemTypes.ItemType windowfourgapxp;

            public static ItemTypes.ItemType windowfourgapzn;

            public static ItemTypes.ItemType windowfourgapzp;

            public static ItemTypes.ItemType windowfull;

            public static ItemTypes.ItemType windowfullxn;

            public static ItemTypes.ItemType windowfullxp;

            public static ItemTypes.ItemType windowfullzn;

            public static ItemTypes.ItemType windowfullzp;

            /// <summary>
            /// The green 80-field window set, in the same name order as the blue set.
            /// </summary>
            public static ItemTypes.ItemType windowgreenfourgap;

            public static ItemTypes.ItemType windowgreenfourgapxn;

            public static ItemTypes.ItemType windowgreenfourgapxp;

            public static ItemTypes.ItemType windowgreenfourgapzn;

            public static ItemTypes.ItemType windowgreenfourgapzp;

            public static ItemTypes.ItemType windowgreenfull;

            public static ItemTypes.ItemType windowgreenfullxn;

            public static ItemTypes.ItemType windowgreenfullxp;

            public static ItemTypes.ItemType windowgreenfullzn;

            public static ItemTypes.ItemType windowgreenfullzp;

            public static ItemTypes.ItemType windowgreenonegapdown;

            public static ItemTypes.ItemType windowgreenonegapdownxn;

            public static ItemTypes.ItemType windowgreenonegapdownxp;

            public static ItemTypes.ItemType windowgreenonegapdownzn;

            public static ItemTypes.ItemType windowgreenonegapdownzp;

            public static ItemTypes.ItemType windowgreenonegapleft;

            public static ItemTypes.ItemType windowgreenonegapleftxn;

            public static ItemTypes.ItemType windowgreenonegapleftxp;

            public static ItemTypes.ItemType windowgreenonegapleftzn;

            public static ItemTypes.ItemType windowgreenonegapleftzp;

            public static ItemTypes.ItemType windowgreenonegapright;

            public static ItemTypes.ItemType windowgreenonegaprightxn;

            public static ItemTypes.ItemType windowgreenonegaprightxp;

            public static ItemTypes.ItemType windowgreenonegaprightzn;

            public static ItemTypes.ItemType windowgreenonegaprightzp;

            public static ItemTypes.ItemType windowgreenonegapup;

            public static ItemTypes.ItemType windowgreenonegapupxn;

            public static ItemTypes.ItemType windowgreenonegapupxp;

            public static ItemTypes.ItemType windowgreenonegapupzn;

            public static ItemTypes.ItemType windowgreenonegapupzp;

            public static ItemTypes.ItemType windowgreenthreegapdown;

            public static ItemTypes.ItemType windowgreenthreegapdownxn;

            public static ItemTypes.ItemType windowgreenthreegapdownxp;

            public static ItemTypes.ItemType windowgreenthreegapdownzn;

            public static ItemTypes.ItemType windowgreenthreegapdownzp;

            public static ItemTypes.ItemType windowgreenthreegapleft;

            public static ItemTypes.ItemType windowgreenthreegapleftxn;

            public static ItemTypes.ItemType windowgreenthreegapleftxp;

            public static ItemTypes.ItemType windowgreenthreegapleftzn;

            public static ItemTypes.ItemType windowgreenthreegapleftzp;

            public static ItemTypes.ItemType windowgreenthreegapright;

            public static ItemTypes.ItemType windowgreenthreegaprightxn;

            public static ItemTypes.ItemType windowgreenthreegaprightxp;

            public static ItemTypes.ItemType windowgreenthreegaprightzn;

            public static ItemTypes.ItemType windowgreenthreegaprightzp;

            public static ItemTypes.ItemType windowgreenthreegapup;

            public static ItemTypes.ItemType windowgreenthreegapupxn;

            public static ItemTypes.ItemType windowgreenthreegapupxp;

            public static ItemTypes.ItemType windowgreenthreegapupzn;

            public static ItemTypes.ItemType windowgreenthreegapupzp;

            public static ItemTypes.ItemType windowgreentwogap180;

            public static ItemTypes.ItemType windowgreentwogap180horizontal;

            public static ItemTypes.ItemType windowgreentwogap180horizontalxn;

            public static ItemTypes.ItemType windowgreentwogap180horizontalxp;

            public static ItemTypes.ItemType windowgreentwogap180horizontalzn;

            public static ItemTypes.ItemType windowgreentwogap180horizontalzp;

            public static ItemTypes.ItemType windowgreentwogap180xn;

            public static ItemTypes.ItemType windowgreentwogap180xp;

            public static ItemTypes.ItemType windowgreentwogap180zn;

            public static ItemTypes.ItemType windowgreentwogap180zp;

            public static ItemTypes.ItemType windowgreentwogap90downleft;

            public static ItemTypes.ItemType windowgreentwogap90downleftxn;

            public static ItemTypes.ItemType windowgreentwogap90downleftxp;

            public static ItemTypes.ItemType windowgreentwogap90downleftzn;

            public static ItemTypes.ItemType windowgreentwogap90downleftzp;

            public static ItemTypes.ItemType windowgreentwogap90downright;

            public static ItemTypes.ItemType windowgreentwogap90downrightxn;

            public static ItemTypes.ItemType windowgreentwogap90downrightxp;

            public static ItemTypes.ItemType windowgreentwogap90downrightzn;

            public static ItemTypes.ItemType windowgreentwogap90downrightzp;

            public static ItemTypes.ItemType windowgreentwogap90upleft;

            public static ItemTypes.ItemType windowgreentwogap90upleftxn;

            public static ItemTypes.ItemType windowgreentwogap90upleftxp;

            public static ItemTypes.ItemType windowgreentwogap90upleftzn;

            public static ItemTypes.ItemType windowgreentwogap90upleftzp;

            public static ItemTypes.ItemType windowgreentwogap90upright;

            public static ItemTypes.ItemType windowgreentwogap90uprightxn;

            public static ItemTypes.ItemType windowgreentwogap90uprightxp;

            public static ItemTypes.ItemType windowgreentwogap90uprightzn;

            public static ItemTypes.ItemType windowgreentwogap90uprightzp;

            /// <summary>
            /// The second run of the plain window set: its twenty onegap fields.
            /// </summary>
            public static ItemTypes.ItemType windowonegapdown;

            public static ItemTypes.ItemType windowonegapdownxn;

            public static ItemTypes.ItemType windowonegapdownxp;

            public static ItemTypes.ItemType windowonegapdownzn;

            public static ItemTypes.ItemType windowonegapdownzp;

            public static ItemTypes.ItemType windowonegapleft;

            public static ItemTypes.ItemType windowonegapleftxn;

            public static ItemTypes.ItemType windowonegapleftxp;

            public static ItemTypes.ItemType windowonegapleftzn;

            public static ItemTypes.ItemType windowonegapleftzp;

            public static ItemTypes.ItemType windowonegapright;

            public static ItemTypes.ItemType windowonegaprightxn;

            public static ItemTypes.ItemType windowonegaprightxp;

            public static ItemTypes.ItemType windowonegaprightzn;

            public static ItemTypes.ItemType windowonegaprightzp;

            public static ItemTypes.ItemType windowonegapup;

            public static ItemTypes.ItemType windowonegapupxn;

            public static ItemTypes.ItemType windowonegapupxp;

            public static ItemTypes.ItemType windowonegapupzn;

            public static ItemTypes.ItemType windowonegapupzp;

            /// <summary>
            /// The red 80-field window set, declared between the plain onegap and threegap runs.
            /// </summary>
            public static ItemTypes.ItemType windowredfourgap;

            public static ItemTypes.ItemType windowredfourgapxn;

            public static ItemTypes.ItemType windowredfourgapxp;

            public static ItemTypes.ItemType windowredfourgapzn;

            public static ItemTypes.ItemType windowredfourgapzp;

            public static ItemTypes.ItemType windowredfull;

            public static ItemTypes.ItemType windowredfullxn;

            public static ItemTypes.ItemType windowredfullxp;

            public static ItemTypes.ItemType windowredfullzn;

            public static ItemTypes.ItemType windowredfullzp;

            public static ItemTypes.ItemType windowredonegapdown;

            public static ItemTypes.ItemType windowredonegapdownxn;

            public static ItemTypes.ItemType windowredonegapdownxp;

            public static ItemTypes.ItemType windowredonegapdownzn;

            public static ItemTypes.ItemType windowredonegapdownzp;

            public static ItemTypes.ItemType windowredonegapleft;

            public static ItemTypes.ItemType windowredonegapleftxn;

            public static ItemTypes.ItemType windowredonegapleftxp;

            public static ItemTypes.ItemType windowredonegapleftzn;

            public static ItemTypes.ItemType windowredonegapleftzp;

            public static ItemTypes.ItemType windowredonegapright;

            public static ItemTypes.ItemType windowredonegaprightxn;

            public static ItemTypes.ItemType windowredonegaprightxp;

            public static ItemTypes.ItemType windowredonegaprightzn;

            public static ItemTypes.ItemType windowredonegaprightzp;

            public static ItemTypes.ItemType windowredonegapup;

            public static ItemTypes.ItemType windowredonegapupxn;

            public static ItemTypes.ItemType windowredonegapupxp;

            public static ItemTypes.ItemType windowredonegapupzn;

            public static ItemTypes.ItemType windowredonegapupzp;

            public static ItemTypes.ItemType windowredthreegapdown;

            public static ItemTypes.ItemType windowredthreegapdownxn;

            public static ItemTypes.ItemType windowredthreegapdownxp;

            public static ItemTypes.ItemType windowredthreegapdownzn;

            public static ItemTypes.ItemType windowredthreegapdownzp;

            public static ItemTypes.ItemType windowredthreegapleft;

            public static ItemTypes.ItemType windowredthreegapleftxn;

            public static ItemTypes.ItemType windowredthreegapleftxp;

            public static ItemTypes.ItemType windowredthreegapleftzn;

            public static ItemTypes.ItemType windowredthreegapleftzp;

            public static ItemTypes.ItemType windowredthreegapright;

            public static ItemTypes.ItemType windowredthreegaprightxn;

            public static ItemTypes.ItemType windowredthreegaprightxp;

            public static ItemTypes.ItemType windowredthreegaprightzn;

            public static ItemTypes.ItemType windowredthreegaprightzp;

            public static ItemTypes.ItemType windowredthreegapup;

            public static ItemTypes.ItemType windowredthreegapupxn;

            public static ItemTypes.ItemType windowredthreegapupxp;

            public static ItemTypes.ItemType windowredthreegapupzn;

            public static ItemTypes.ItemType windowredthreegapupzp;

            public static ItemTypes.ItemType windowredtwogap180;

            public static ItemTypes.ItemType windowredtwogap180horizontal;

            public static ItemTypes.ItemType windowredtwogap180horizontalxn;

            public static ItemTypes.ItemType windowredtwogap180horizontalxp;

            public static ItemTypes.ItemType windowredtwogap180horizontalzn;

            public static ItemTypes.ItemType windowredtwogap180horizontalzp;

            public static ItemTypes.ItemType windowredtwogap180xn;

            public static ItemTypes.ItemType windowredtwogap180xp;

            public static ItemTypes.ItemType windowredtwogap180zn;

            public static ItemTypes.ItemType windowredtwogap180zp;

            public static ItemTypes.ItemType windowredtwogap90downleft;

            public static ItemTypes.ItemType windowredtwogap90downleftxn;

            public static ItemTypes.ItemType windowredtwogap90downleftxp;

            public static ItemTypes.ItemType windowredtwogap90downleftzn;

            public static ItemTypes.ItemType windowredtwogap90downleftzp;

            public static ItemTypes.ItemType windowredtwogap90downright;

            public static ItemTypes.ItemType windowredtwogap90downrightxn;

            public static ItemTypes.ItemType windowredtwogap90downrightxp;

            public static ItemTypes.ItemType windowredtwogap90downrightzn;

            public static ItemTypes.ItemType windowredtwogap90downrightzp;

            public static ItemTypes.ItemType windowredtwogap90upleft;

            public static ItemTypes.ItemType windowredtwogap90upleftxn;

            public static ItemTypes.ItemType windowredtwogap90upleftxp;

            public static ItemTypes.ItemType windowredtwogap90upleftzn;

            public static ItemTypes.ItemType windowredtwogap90upleftzp;

            public static ItemTypes.ItemType windowredtwogap90upright;

            public static ItemTypes.ItemType windowredtwogap90uprightxn;

            public static ItemTypes.ItemType windowredtwogap90uprightxp;

            public static ItemTypes.ItemType windowredtwogap90uprightzn;

            public static ItemTypes.ItemType windowredtwogap90uprightzp;

            /// <summary>
            /// The last run of the plain set: threegap, twogap180, twogap180horizontal and the
            /// twogap90 names, 50 fields. With the earlier runs of 10 and 20, this makes the plain
            /// set's 80.
            /// </summary>
            public static ItemTypes.ItemType windowthreegapdown;

            public static ItemTypes.ItemType windowthreegapdownxn;

            public static ItemTypes.ItemType windowthreegapdownxp;

            public static ItemTypes.ItemType windowthreegapdownzn;

            public static ItemTypes.ItemType windowthreegapdownzp;

            public static ItemTypes.ItemType windowthreegapleft;

            public static ItemTypes.ItemType windowthreegapleftxn;

            public static ItemTypes.ItemType windowthreegapleftxp;

            public static ItemTypes.ItemType windowthreegapleftzn;

            public static ItemTypes.ItemType windowthreegapleftzp;

            public static ItemTypes.ItemType windowthreegapright;

            public static ItemTypes.ItemType windowthreegaprightxn;

            public static ItemTypes.ItemType windowthreegaprightxp;

            public static ItemTypes.ItemType windowthreegaprightzn;

            public static ItemTypes.ItemType windowthreegaprightzp;

            public static ItemTypes.ItemType windowthreegapup;

            public static ItemTypes.ItemType windowthreegapupxn;

            public static ItemTypes.ItemType windowthreegapupxp;

            public static ItemTypes.ItemType windowthreegapupzn;

            public static ItemTypes.ItemType windowthreegapupzp;

            public static ItemTypes.ItemType windowtwogap180;

            public static ItemTypes.ItemType windowtwogap180horizontal;

            public static ItemTypes.ItemType windowtwogap180horizontalxn;

            public static ItemTypes.ItemType windowtwogap180horizontalxp;

            public static ItemTypes.ItemType windowtwogap180horizontalzn;

            public static ItemTypes.ItemType windowtwogap180horizontalzp;

            public static ItemTypes.ItemType windowtwogap180xn;

            public static ItemTypes.ItemType windowtwogap180xp;

            public static ItemTypes.ItemType windowtwogap180zn;

            public static ItemTypes.ItemType windowtwogap180zp;

            public static ItemTypes.ItemType windowtwogap90downleft;

            public static ItemTypes.ItemType windowtwogap90downleftxn;

            public static ItemTypes.ItemType windowtwogap90downleftxp;

            public static ItemTypes.ItemType windowtwogap90downleftzn;

            public static ItemTypes.ItemType windowtwogap90downleftzp;

            public static ItemTypes.ItemType windowtwogap90downright;

            public static ItemTypes.ItemType windowtwogap90downrightxn;

            public static ItemTypes.ItemType windowtwogap90downrightxp;

            public static ItemTypes.ItemType windowtwogap90downrightzn;

            public static ItemTypes.ItemType windowtwogap90downrightzp;

            public static ItemTypes.ItemType windowtwogap90upleft;

            public static ItemTypes.ItemType windowtwogap90upleftxn;

            public static ItemTypes.ItemType windowtwogap90upleftxp;

            public static ItemTypes.ItemType windowtwogap90upleftzn;

            public static ItemTypes.ItemType windowtwogap90upleftzp;

            public static ItemTypes.ItemType windowtwogap90upright;

            public static ItemTypes.ItemType windowtwogap90uprightxn;

            public static ItemTypes.ItemType windowtwogap90uprightxp;

            public static ItemTypes.ItemType windowtwogap90uprightzn;

            public static ItemTypes.ItemType windowtwogap90uprightzp;

            /// <summary>
            /// The white 80-field window set, the last of the five.
            /// </summary>
            public static ItemTypes.ItemType windowwhitefourgap;

            public static ItemTypes.ItemType windowwhitefourgapxn;

            public static ItemTypes.ItemType windowwhitefourgapxp;

            public static ItemTypes.ItemType windowwhitefourgapzn;

            public static ItemTypes.ItemType windowwhitefourgapzp;

            public static ItemTypes.ItemType windowwhitefull;

            public static ItemTypes.ItemType windowwhitefullxn;

            public static ItemTypes.ItemType windowwhitefullxp;

            public static ItemTypes.ItemType windowwhitefullzn;

            public static ItemTypes.ItemType windowwhitefullzp;

            public static ItemTypes.ItemType windowwhiteonegapdown;

            public static ItemTypes.ItemType windowwhiteonegapdownxn;

            public static ItemTypes.ItemType windowwhiteonegapdownxp;

            public static ItemTypes.ItemType windowwhiteonegapdownzn;

            public static ItemTypes.ItemType windowwhiteonegapdownzp;

            public static ItemTypes.ItemType windowwhiteonegapleft;

            public static ItemTypes.ItemType windowwhiteonegapleftxn;

            public static ItemTypes.ItemType windowwhiteonegapleftxp;

            public static ItemTypes.ItemType windowwhiteonegapleftzn;

            public static ItemTypes.ItemType windowwhiteonegapleftzp;

            public static ItemTypes.ItemType windowwhiteonegapright;

            public static ItemTypes.ItemType windowwhiteonegaprightxn;

            public static ItemTypes.ItemType windowwhiteonegaprightxp;

            public static ItemTypes.ItemType windowwhiteonegaprightzn;

            public static ItemTypes.ItemType windowwhiteonegaprightzp;

            public static ItemTypes.ItemType windowwhiteonegapup;

            public static ItemTypes.ItemType windowwhiteonegapupxn;

            public static ItemTypes.ItemType windowwhiteonegapupxp;

            public static ItemTypes.ItemType windowwhiteonegapupzn;

            public static ItemTypes.ItemType windowwhiteonegapupzp;

            public static ItemTypes.ItemType windowwhitethreegapdown;

            public static ItemTypes.ItemType windowwhitethreegapdownxn;

            public static ItemTypes.ItemType windowwhitethreegapdownxp;

            public static ItemTypes.ItemType windowwhitethreegapdownzn;

            public static ItemTypes.ItemType windowwhitethreegapdownzp;

            public static ItemTypes.ItemType windowwhitethreegapleft;

            public static ItemTypes.ItemType windowwhitethreegapleftxn;

            public static ItemTypes.ItemType windowwhitethreegapleftxp;

            public static ItemTypes.ItemType windowwhitethreegapleftzn;

            public static ItemTypes.ItemType windowwhitethreegapleftzp;

            public static ItemTypes.ItemType windowwhitethreegapright;

            public static ItemTypes.ItemType windowwhitethreegaprightxn;

            public static ItemTypes.ItemType windowwhitethreegaprightxp;

            public static ItemTypes.ItemType windowwhitethreegaprightzn;

            public static ItemTypes.ItemType windowwhitethreegaprightzp;

            public static ItemTypes.ItemType windowwhitethreegapup;

            public static ItemTypes.ItemType windowwhitethreegapupxn;

            public static ItemTypes.ItemType windowwhitethreegapupxp;

            public static ItemTypes.ItemType windowwhitethreegapupzn;

            public static ItemTypes.ItemType windowwhitethreegapupzp;

            public static ItemTypes.ItemType windowwhitetwogap180;

            public static ItemTypes.ItemType windowwhitetwogap180horizontal;

            public static ItemTypes.ItemType windowwhitetwogap180horizontalxn;

            public static ItemTypes.ItemType windowwhitetwogap180horizontalxp;

            public static ItemTypes.ItemType windowwhitetwogap180horizontalzn;

            public static ItemTypes.ItemType windowwhitetwogap180horizontalzp;

            public static ItemTypes.ItemType windowwhitetwogap180xn;

            public static ItemTypes.ItemType windowwhitetwogap180xp;

            public static ItemTypes.ItemType windowwhitetwogap180zn;

            public static ItemTypes.ItemType windowwhitetwogap180zp;

            public static ItemTypes.ItemType windowwhitetwogap90downleft;

            public static ItemTypes.ItemType windowwhitetwogap90downleftxn;

            public static ItemTypes.ItemType windowwhitetwogap90downleftxp;

            public static ItemTypes.ItemType windowwhitetwogap90downleftzn;

            public static ItemTypes.ItemType windowwhitetwogap90downleftzp;

            public static ItemTypes.ItemType windowwhitetwogap90downright;

            public static ItemTypes.ItemType windowwhitetwogap90downrightxn;

            public static ItemTypes.ItemType windowwhitetwogap90downrightxp;

            public static ItemTypes.ItemType windowwhitetwogap90downrightzn;

            public static ItemTypes.ItemType windowwhitetwogap90downrightzp;

            public static ItemTypes.ItemType windowwhitetwogap90upleft;

            public static ItemTypes.ItemType windowwhitetwogap90upleftxn;

            public static ItemTypes.ItemType windowwhitetwogap90upleftxp;

            public static ItemTypes.ItemType windowwhitetwogap90upleftzn;

            public static ItemTypes.ItemType windowwhitetwogap90upleftzp;

            public static ItemTypes.ItemType windowwhitetwogap90upright;

            public static ItemTypes.ItemType windowwhitetwogap90uprightxn;

            public static ItemTypes.ItemType windowwhitetwogap90uprightxp;

            public static ItemTypes.ItemType windowwhitetwogap90uprightzn;

            public static ItemTypes.ItemType windowwhitetwogap90uprightzp;

            /// <summary>
            /// wisteriajob is the only wisteria name with suffixed forms. wisteriaflower,
            /// wisteriaplant and wisteriaplantempty stand alone.
            /// </summary>
            public static ItemTypes.ItemType wisteriaflower;

            public static ItemTypes.ItemType wisteriajob;

            public static ItemTypes.ItemType wisteriajobxn;

            public static ItemTypes.ItemType wisteriajobxp;

            public static ItemTypes.ItemType wisteriajobzn;

            public static ItemTypes.ItemType wisteriajobzp;

            public static ItemTypes.ItemType wisteriaplant;

            public static ItemTypes.ItemType wisteriaplantempty;

            public static ItemTypes.ItemType wolfsbane;

            public static ItemTypes.ItemType wolfsbanestage1;

            public static ItemTypes.ItemType wolfsbanestage2;

            public static ItemTypes.ItemType woodfloor;

            /// <summary>
            /// Five fields in the alarmbell shape, for woodstair.
            /// </summary>
            public static ItemTypes.ItemType woodstair;

            public static ItemTypes.ItemType woodstairxn;

            public static ItemTypes.ItemType woodstairxp;

            public static ItemTypes.ItemType woodstairzn;

            public static ItemTypes.ItemType woodstairzp;

            /// <summary>
            /// Five fields in the alarmbell shape, for writerdesk.
            /// </summary>
            public static ItemTypes.ItemType writerdesk;

            public static ItemTypes.ItemType writerdeskxn;

            public static ItemTypes.ItemType writerdeskxp;

            public static ItemTypes.ItemType writerdeskzn;

            public static ItemTypes.ItemType writerdeskzp;

            /// <summary>
            /// zinc is the final declaration. Counting from air, Types declares 2349 fields, all of
            /// type ItemTypes.ItemType.
            /// </summary>
            public static ItemTypes.ItemType zinc;
        }
    }
}
