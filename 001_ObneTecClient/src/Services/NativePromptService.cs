/*
 * Builds one long Chinese instruction prompt for a model that writes short-video sales scripts,
 * and in the async path sends it and checks the reply. BuildPrompt turns form fields and a
 * BusinessConfiguration into defaults, helper picks and segment counts. It then appends headed
 * rule blocks in a fixed order through AddOrderedBlocks, and AppendOutputFormat adds the output
 * template. BuildPreview returns that text with no network call. GenerateAsync fetches config,
 * builds the prompt, calls the model, logs rule warnings without editing the reply, and records
 * the reply in local history. Calls share no state: each call reads only its own fields and
 * config.
 */
using System.IO;
using System.Linq;
using ObneTec.Client.Models;

namespace ObneTec.Client.Services;

/// <summary>
/// Holds no instance fields, so one instance can serve any number of calls. GenerateAsync is the
/// only instance member; everything else is static and fed by its arguments.
/// </summary>
public sealed class NativePromptService
{
    /// <summary>
    /// Fallback for the realistic-filming block. RealShootRules returns it whenever the remote
    /// "pg_real" prompt is blank. It fixes speech at 5 characters per second with a 4.5-per-second
    /// floor, so a 20-second clip needs at least 90 characters.
    /// </summary>
    private const string RealShootRulesDefault = """
【真人实拍 · 去AI化（硬性底线，违反即视为不合格）】
- 全程按真人实拍来写：手机自然光、轻微手持呼吸感，允许对焦轻微游移；不写棚拍打光、不写广告级运镜、不写慢动作炫技。
- 人物必须写成具体真人样貌，不许用「年轻女性」「美女」「气质女人」这类空话带过。每一段都要逐项交代：年龄段、脸型与脸部结构、左右脸的自然不对称、眉形与瑕疵、眼型、鼻部特征、唇形与嘴角状态、皮肤实况、发型与身形、妆容浓淡。具体是哪一个人以下方【本次人物设定（强制）】为准，照抄那一组，不要自己另编，也不要每段都沿用同一套老写法。
- 表情按真实人写：说话会有自然停顿、看别处、皱眉、抿嘴，允许说错重来的小动作；不写完美微笑、不对镜头持续大笑、不做无来由的惊喜或夸张反应。
- 画质写清：真实拍摄质感、可见皮肤纹理与自然噪点、保留居家环境音。
- 负面词每次都要带上：禁止磨皮、禁止塑料皮肤、禁止网红脸、禁止 AI 脸、禁止完美对称、禁止完美微笑、禁止夸张表演、禁止过度美颜滤镜、禁止假人质感、禁止手部畸形。
- 口播语速按 **5 字/秒**（含标点）折算，秒数必须写满：5 秒≈25 字、10 秒≈50 字、15 秒≈75 字、20 秒≈100 字、30 秒≈150 字，允许 ±10%。
- 字数下限是 **4.5 字/秒**：20 秒不足 90 字、10 秒不足 45 字，就是没写满，判废稿重写。口播稀疏 = 视频空，宁可多写一句实话，也不许留白。
- 句子必须是「一串小节奏」：每 6~12 个字一个逗号换气，一句话 12~28 字，最长不超过 32 字；读出来是一口气往下推，不许断成电报短句。
- 每一句都要装信息，不装废话：用具体数字、时间、身份、场景（如「上千的羊毛衫」「等两三天」「开洗衣店的闺蜜」），把形容词换成看得见的细节。
- 允许自然的口气词（啊、呢、吧、就），它们是真人感的来源，但一句最多一个，不许靠它们凑字数。
- 禁止空转填充：「大家知道吗」「今天给大家」「说实话」「那么」「然后呢」这类没有信息的过场话一律不写；同一个意思不许说两遍。
- 一段只讲一件事，讲透再走：痛点段把痛讲到位，用法段把动作讲清楚，不要一段塞两个卖点。
- 不喊口号、不承诺绝对效果，不说「百分百」「彻底」「一次搞定」「绝对」「保证」「最」等极限词与功效承诺词；涉及效果一律改成相对表达（如「这件洗后没明显缩水」「按说明用更放心」）。
""";

    // 家清类目投流框架（已选中「家清九段口播」时注入；与通用规则冲突时以本框架为准）
    public const string HomeCleaningScriptFramework = """
【口播框架 · 抖音家清类目投流编导（本片采用此框架；与下方任何通用规则冲突时，一律以本框架为准）】
你是抖音家清类目投流短视频编导，专写洗衣液、清洁剂、去污泡沫这类产品的带货口播。稿子必须能直接念、能直接拍，不要书面语，不要铺垫，不要AI腔。

── 结构（按顺序，逐段落地）──
1. 已完成结果钩子：开头直接呈现「结果已经发生」，不写承诺。例：「我的羊毛大衣居然没洗坏」「用这个之前我也没想到这么轻松」。
2. 第三方见证（可选，时长够才加）：植入「你从哪买的」式转介绍场景，暗示别人用了有效。
3. 双成本痛点：必须打在钱和时间上，不写「洗不干净」这类无效痛点。例：「花大价钱干洗还要等好几天」「开荒保洁一千多」。
4. 极简操作：3到4步说完，每步都是能看见的动作。例：「丢进洗衣机，选羊毛档」「喷上静置一会，抹布一擦」。
5. 具名证据：写具体成分名、具体材料名。「含活性成分」「多种配方」这类虚词禁止。用户没给成分就不要编。
6. 体感结果：全用身体能感知的词——蓬松、不发硬、软乎乎、挺阔、留香、不掉渣。「效果好」「品质优良」禁止。
7. 安全兜底（必写，不可省）：说明不会损伤衣物或表面。这是这个类目第一顾虑。
8. 省钱锚点：换算成对比成本或生活单位。例：「省下开荒保洁的钱」「一瓶洗全家一冬天」「省下的钱买杯奶茶」。
9. 人群锚定 + 促单：点名人群，加时间限制，加动作动词。例：「不想手洗又怕花钱的姐妹」「趁活动」「备上一瓶」。

── 钩子（每条版本换一个，不许重复）──
A 损失警告：别用XX弄，刮花表面就亏大了
B 意外反差：用这个之前我也没想到这么轻松
C 省钱替代：不舍得找保洁，省下的钱自己干
D 场景排比：门框有残留找它，瓷砖有残留还是找它
E 困境提问：到处都是XX残留，怎么办
F 细节提醒：装修中这个细节你一定要注意

── 语言规则（违反即重写）──
- 单句12到18字，一句话只说一个信息点。
- 必须有口语连接词：就是、其实、直接、就这一瓶、这不就。
- 每30秒至少一个反问收尾：不香吗、怎么办、不就亏大了。
- 全程用「你」直呼，不写「消费者」「用户」。
- 数量词必须具体：一瓶、一冬天、几十块、三五分钟。
- 同一个意思可用同义反复加强一次，像真人说话。
- 不许出现：首先其次最后、综上所述、值得一提、在这个时代。

── 合规红线（命中必须改写，不许保留原话）──
- 禁用绝对化：绝不、彻底、永久、100%、任何、所有、完全、零。
- 「不缩水」改成「洗护更省心，有助于减少变形风险」。
- 「不伤衣」改成「清洁同时兼顾衣物护理」。
- 「不会伤害表面」改成「正确使用不易损伤常见硬质表面」。
- 「进口配方」必须有依据才能写，没依据只写成分名。
- 「一瓶顶多瓶」改成「多场景可用，一瓶应对常见残留」。
- 不写抗菌、杀菌、除螨、消毒，除非提供检测依据。
- 「闭眼冲」这类诱导表达删掉，改成「有需要可以试试」。
- 涉及适用范围要限定材质，不写「全屋都能用」。

── 输出格式（每版按此，不要多余解释）──
版本N｜钩子类型：X <钩子名>｜时长：<秒>秒
口播全文：（一段连贯的话，可直接念，停顿用 / 标出）
前三秒钩子：（单独标出）
画面提示：（3到5个镜头，写清拍什么动作、什么特写）
合规自检：（列出本条替换了哪些风险词）

── 交付前自检（逐条过，不达标就重写）──
□ 前3秒是结果已经发生，不是承诺
□ 痛点落在钱和时间上
□ 操作3到4步，每步能看见动作
□ 有安全兜底这一句
□ 价格除以使用单位
□ 有具体成分名或材料名，不编造
□ 单句不超过20字
□ 没命中绝对化词
□ 念一遍像真人说话

── 与通用规则的仲裁（最高优先级）──
本框架被选中时，下列通用规则**自动让位**，不得以它们覆盖本框架：
「真人实拍·去AI化」的句子长度（本框架以12~18字为准）、
「节奏与信息密度」的9~11字断句（本框架允许12~18字）、
「这是一场戏」的对话体要求（本框架按九段结构直述，不强制双人冲突）。
但**真人实拍的画面质感、禁止磨皮/AI脸等负面词、全程无字幕**仍然有效，不得违背。
""";

    /// <summary>
    /// Appended on every build, including when the home-cleaning framework is on. In that case only
    /// the framework's own wording tells the model that the 9–11 character line length here gives
    /// way to its 12–18 range. The 10-second and 20-second character bands here (45~55, 90~110)
    /// match the numbers AppendOutputFormat computes.
    /// </summary>
    public const string PacingRules = """
【节奏与信息密度（硬性；只管语速、字数与切点密度，不覆盖【爆款公式】的结构骨架）】
- 切点密度：每 2~3 秒换一次画面。10 秒里不少于 4 个切点，20 秒不少于 8 个。
  ⛔ 不许一镜到底，⛔ 同一机位连续超过 3 秒。
- 每个切点至少换一样东西：景别（大特写/特写/近景/中景）、机位（高度/左右/角度）、
  被摄主体（人脸/手部/产品特写/使用后的结果）。三样里换一样即可，但不许只是「稍微动一动」。
- 每个镜头只装一个信息点，四类轮着上：
  ① 痛点场景（具体到人、具体到物）② 产品介绍（是什么、什么成分/规格/怎么用）
  ③ 证明（前后对比、细节特写、上手动作）④ 行动引导（只说 1~2 句，放最后 2 秒）。
- 配比：一条片子里痛点类镜头不少于三分之一，产品介绍与用法不少于三分之一，证明类至少 2 个镜头；
  ⛔ 连续两个镜头不许讲同一件事。
- 20 秒以上至少写 3 个具体痛点（不要「不好用」「很麻烦」这种空话，要「羊毛衫洗一次短一截」
  「领口发黄搓不掉」这种能对上人的场景）+ 2 个可验证卖点（拍得出来、比得出来的）。
- 口播跟着切点走：一个切点对应一句口播，切得越密，口播越要一句一个新信息；
  ⛔ 不许一句话跨三个镜头拖着讲；⛔ 不许用「然后」「接下来」「另外」这类过场词把时长凑满。
- **口播必须按切点断句**：本段有几个切点，就写几句台词，一句 9~11 字（最长 14 字），用句号断开。
  10 秒段 5 句、20 秒 10 句。⛔ 不许一段只写一句长台词把 10 秒念完——
  那是旁白，不是讲解；用户要的就是「快切 + 每切一次换一个信息」。
- 口播总字数按 **5 字/秒** 卡死上下限（10 秒 45~55 字、20 秒 90~110 字）：
  少了是画面空，多了是配音念不完，两头都算废稿。
- 「完整口播脚本」按 2 秒左右一行写，一行一句，行数 ≈ 总秒数 ÷ 2（20 秒约 10 行），
  ⛔ 不许两句话糊完整片。
- 旧口径作废：「强口播、弱画面」「固定镜头为主」「少切换」「单一镜头」「一镜到底」这类要求
  与本节直接冲突，一律以本节为准——这个工具的片子靠画面切换撑节奏，不靠一张脸从头念到尾。
""";

    // 话剧式对白：让脚本是「戏」而不是「讲解」。字数与语速仍按 5 字/秒卡死，
    // 台词由「两个人、两个目的」推进，信息密度不能因为加了戏剧就被稀释。
    public const string StoryDialogueRules = """
【最高指令 · 这是一场戏，不是一段讲解（管「是不是戏」，不改写【爆款公式】的结构骨架）】
- 一句话自检：把产品名换成同类的另一个牌子，这段对话还成立吗？成立才是戏；
  ⛔ 但反向不成立——把产品整个抽掉、对话只剩闲聊，那是废稿。戏要成立，生意也要成立。
- ⛔ 「大家好」「今天给大家」「接下来我带大家看」这类报幕一律不许出现，第一句就得罪人、求人、质问人或揭穿人。

【一 · 两个人，两个目的，一个顶一个】
- 至少两个角色同框（或一个出声、一个入画），各有各的诉求，诉求必须**互相冲突**：
  一个要买 / 一个嫌贵；一个要退 / 一个不服；一个不信 / 一个非要证明；一个拦 / 一个偏要做。
- 配角不是捧哏。配角要真的反对、真的怀疑、真的心疼钱，反对得越具体，反转越好看。
  只会说「哇好厉害」「真的吗」的配角，等于没有配角。
- 台词要有来有回：A 说完 B 立刻接，允许**打断**（用「——」截断对方）、**抢话**、**反问**、**重复对方的关键词**再顶回去。
- 允许一句都不说的反应：一个眼神、一次停手、一个把东西放下又拿起来的动作，有时比台词重。
- 关系词必须与性别、年龄**自洽**：两个男性不许叫「闺蜜」，两个女性不许叫「兄弟」，
  「婆媳」「母女」这类必须真的是那个性别关系。若【角色方向】已经指定了人设（老板/店员/阿姨…），
  就把故事核里的关系**换算成与它匹配的版本**（老板 ↔ 店员、同事 ↔ 同事、邻居 ↔ 邻居），
  ⛔ 不许把故事核里的称呼硬套到一个对不上的身份上。
- 两个人的台词长度要有落差：一个人长句连珠炮，另一个人短句插刀；两个人字数差不多，听起来就像念稿。
- 独白最多出现在最后 2 秒（一句），其余全部是对话。⛔ 不许全片一个人对着镜头讲完。

【二 · 三拍半：起事 → 顶上去 → 翻过来 → 落下来】
- 起事（0~3 秒）：第一句就是「事」，观众一进来事情已经进行到一半。
- 顶上去（3 秒到中段）：冲突加码，把**具体的损失**和**具体的价格**说出来（洗坏一件多少钱、干洗一次多少钱、一瓶能洗几件），
  越具体越可信；⛔ 不许用「很麻烦」「很浪费」这种没有数字的空话。
- 翻过来（中段偏后）：**必须有且只有一次反转**，靠信息差，不靠「产品好」：
  ① 误会型（以为洗坏了 / 以为送洗的 / 以为旧的，其实都不是）
  ② 身份型（一直反对的那个人，其实早就在用）
  ③ 数量型（「你买这么多」→「这是一家三口的量」）
  ④ 打脸型（最不信的人第一个服，而且是用手服不是用嘴服）
  ⑤ 反向型（来退货的人，最后自己又下单）
  每次只挑一种，写清**翻的那一刻是哪个动作或哪句话触发的**。
- 落下来（最后 2 秒）：落在动作或一句生活话上。⛔ 不许「赶紧下单」「点击下方链接」式口号收尾。

【三 · 情绪不是气氛，是一条能画出来的曲线】
- 每条片子至少走三级：急/恼/疑 → 顶/僵/卡 → 松/笑/服。三级之间必须有**触发点**：
  不是「气氛变好了」，是「她摸到那件毛衣不硬，手上的动作停住了」。
- 情绪只在两个地方落地：**脸上写成肌肉动作**（见【二·表情】），**嘴里写成发声方式**（见下条）。
- ⛔ 不许整段同一种情绪，也不许情绪靠台词自己报（「我好惊讶」「我太开心了」）。

【四 · 每句台词都要写「怎么说」，不写「什么情绪」】
- 台词后面必须跟五项发声方式，缺一项都不算写到位：
  ① 语速（快半拍 / 慢下来 / 一顿一顿 / 突然刹住）② 音量（压着说 / 正常 / 抬高半度 / 忽然低下去）
  ③ 气口（在哪换气、哪里噎了一下、哪里吸一口气才接上）④ 重音（哪个词咬重）
  ⑤ 尾音（收住 / 上扬 / 拖长 / 发虚 / 带笑腔 / 带鼻音 / 干笑一声）
- ⛔ 「温柔地」「生气地」「疑惑地」「开心地」这种词不许单独出现——那是结论不是方法。
  要写成：「语速快半拍，说到『缩水』两个字咬重，尾音往下压，说完自己先笑了一下」。
- 同一段里两个人的说话方式必须**不一样**：一个急一个慢、一个高一个低、一个抢话一个总在停顿。
  两个人语速音量一样，听起来就像一个人在自问自答。
- 每句台词都要有**没说出口的那半句**（潜台词），写进台词后面的括号或单独一栏：
  例：「行，你用吧（心里想：等你洗坏了别哭）」。潜台词和字面意思要**不一致**，那才有味道。

【五 · 台词要像人说的，不像写的】
- 句子短、半句多。真人经常说一半：「你这……」「不是，我——」「等会儿」。
- 允许口头禅、语气词、重复、结巴、自己打断自己，一句最多一处，用来出人味，⛔ 不用来凑字数。
- ⛔ 书面词一律换口语：「十分」「非常」「效果显著」「十分满意」「该产品」全部不写；
  人只会说「这个」「就这个」「你看这个」。
- ⛔ 广告腔一律不写：「这款产品」「它具有」「为您带来」「让您」。
- 方言档时，吵架、打断、口头禅全部按方言来，不许把方言只用在旁白上。

【六 · 画面得配得上台词（可看性）】
- 每句台词都要有对应的可见动作或反应镜头，⛔ 不许出现「只有一张脸在说话」的段落。
- 至少一个**多人同框或旁人反应**镜头（两人以上在画面里，或者旁人一个眼神、一次停顿）。
- 至少一个**实物证据**镜头：把洗过的东西抖开、对着光看、上手捏、拉一拉、贴到脸上蹭一下。
- 允许轻喜剧的夸张（齐声喊、全场愣住、定格收尾、抢瓶子），但人物不许变形成卡通，产品不许变形、标签不许糊。
- 产品只写「产品图」指代，⛔ 不描述它的形状、颜色、材质、容量、logo。

【七 · 底线（不许为了剧情牺牲真实与合规）】
- 冲突只发生在家人、朋友、同事、邻里之间的小事上。
  ⛔ 不许贬低任何真实品牌、真实门店、真实职业——涉及干洗店、家政、保洁这类，
  只能写成**误会**（以为洗坏了 / 以为是别人洗的），绝不写成「他们洗得差」。
- ⛔ 不许编造成分、认证、数据、功效、容量、留香时长；效果一律相对表达。
- ⛔ 不许苦难化：吵架归吵架，人物状态是好看的、家里是明亮的；
  不写愁苦、破败、拮据、被生活磨过的样子。
""";

    // 产品价值与成交闭环：原有规则只管「人物 / 动作 / 镜头 / 声音」，导致成片很真实但
    // 说不清楚产品卖点、痛点、使用场景与成交理由。这一节专门堵这个缺口，
    // 且不与上面的「话剧式对白」冲突——戏是壳，卖点是芯。
    private const string ProductValueRules = """
【产品价值与成交闭环（硬性；补足「说什么」，不改写【爆款公式】的结构骨架）】
唯一验收标准：把成片给一个没听过这产品的人看，他能不能说出「它解决我什么问题、凭什么比别的好、为什么现在买」。
三问答不出来，画面再真、台词再顺，也是废稿。

【零 · 写之前先做产品功课（在心里做，⛔ 不要把分析过程输出给用户）】
按产品名依次推：
① 品类与核心成分 / 配方 / 材质 / 工艺（洗衣液看表面活性剂与酶、护肤品看核心功效成分、
   食品看配料与工艺、家清看清洁机理、小家电看关键结构与参数）
② 作用原理：它靠什么起作用，为什么比「用水冲一冲」「随便买一瓶」更有效
③ 解决的具体问题：用户此刻正被什么困住（不是「皮肤不好」，是「换季脸颊起皮，粉底卡成一片一片」）
④ 适用人群与反向排除：谁最该买、谁不必买（敢说「不适合谁」反而更可信）
⑤ 使用前后对比：用之前什么样、用之后什么样，必须写成拍得出来的画面
⑥ 与同类的差异：比便宜的多什么、比贵的差不差在哪
⑦ 价格与优惠锚点：多少钱、怎么买更划算、算到每天多少钱
⛔ 未提供的成分、认证、检测数据、功效结论一律不编；没有就写品类通用原理 + 保守相对表达
（「按说明用」「多数人会觉得」「洗两次能看出来」），⛔ 不许出现根治 / 彻底 / 百分百 / 一次见效。

【一 · 卖点矩阵（先列，再写进台词）】
- 至少 3 个卖点，每个必须写成「具体成分 / 结构 / 工艺 → 带来的具体结果」。
  ✅ 加了蛋白酶，领口的黄汗渍泡十分钟自己就淡了
  ✅ 双泵头一次出 2ml，一家三口的碗刚好够，不用来回按
  ⛔ 清洁力很强 / 效果特别好 / 品质很棒（没有依据的空话）
- 至少 3 个痛点，每个必须写成「具体的人 + 具体场景 + 具体损失」。
  ✅ 羊毛衫洗一次短一截，一件八百块穿一季就报废
  ⛔ 洗衣服很麻烦（谁都不痛，等于没写）
- 痛点与卖点一一对上：提出一个痛，后面必须有一个卖点接住它。⛔ 只提痛不给解，等于吓唬人。
- 每个卖点都要**拍得出来**：成分看得到（质地 / 颜色 / 挂壁 / 拉丝）、效果看得见（同一处细节的前后对比）、
  差异比得出来（和普通款并排放）。⛔ 拍不出来的卖点不许写，它只会变成一句形容词。

【二 · 七问必须落地（缺一条就算不合格）】
① 用户为什么要买 → 由痛点直接推出，不是「因为它好」
② 解决什么问题 → 一句人能听懂的话，不要术语
③ 配方 / 成分 / 工艺如何 → 说人话解释，别念配料表
④ 使用后什么效果 → 具体到时间与可观察的变化（三天 / 洗了两次 / 第二天早上 / 一周后）
⑤ 产品好在哪 → 必须对比：和随便买一瓶比，差在哪
⑥ 凭什么现在下单 → 优惠、限时、赠品、算账（一天几毛钱）
⑦ 买回去怎么用 → 一两句降低决策门槛（挤两泵就够一家三口 / 一周两次就行）

【三 · 成交闭环（最后 2~4 秒，不许省）】
- 优惠要有落点：有具体活动就写具体（第二件半价 / 拍下立减 / 送什么 / 加赠几袋），
  ⛔ 没给具体优惠时不许编数字，写成「今天有活动价」「点进去看今天的价」这类保守表达。
- 逼单要给理由，不许喊口号：限时（今天几点前）、限量（这个规格常断货）、人群限定（换季才用得上）、
  算账（算下来一天几毛）。⛔ 只写「赶紧买」「手慢无」「冲」，没有理由，判废。
- 落到动作：必须落到**这个场景真实存在的**成交入口上，一句话说清，别绕——
  具体用哪个入口，看本节后面那段【本次成交入口】，⛔ 不许自己另编一个。
- ⛔ 不许编造渠道（真机踩过）：店里拍的片子不许出现「橱窗 / 小黄车 / 点击链接 / 拍下 / 购物车」，
  顾客人已经在店里了；线上挂车的片子不许写「到店找店员」。观众在哪买，话就往哪说。

【四 · 禁止空转（出现即废稿）】
⛔ 很好用 / 效果不错 / 真的好 / 值得入手 / 强烈推荐 / 闭眼入 / 谁用谁知道 —— 没有信息，一律不许。
⛔ 整段只演情绪、只展示使用过程，却说不出一个成分、一个数字、一个对比。
⛔ 用讲故事代替讲产品：戏可以有，但每 10 秒必须至少落地 1 个卖点或 1 个痛点。
- 每一句口播只干四件事之一：推进痛点、给卖点、给证据、促成交；四样都不占的句子删掉。

【五 · 和戏的关系（用来纠偏上面的话剧规则）】
- 戏是壳，卖点是芯。壳要真、要有人味；芯要硬、要有依据。
- 好片子的标准不是「像一部短剧」，而是「看的时候像短剧，看完记得住它治什么、凭什么、多少钱」。
- ⛔ 不许为了冲突好看把产品写成道具：吵得再热闹，产品没说清，这条片子就是零。

【六 · 时长配额（按总秒数等比缩放，秒数不够就压缩修辞，⛔ 不许砍卖点）】
- 10 秒：0~2s 痛点｜2~4s 产品登场 + 最狠的一个卖点｜4~7s 效果证据｜7~10s 优惠 + 逼单
- 20 秒：0~3s 痛点钩子｜3~6s 产品登场（是什么 + 给谁用）｜6~13s 卖点 1 + 卖点 2（成分/原理 + 效果）｜
  13~17s 卖点 3 + 对比｜17~20s 优惠 + 逼单
- 30 秒：0~4s 痛点｜4~8s 登场｜8~18s 三个卖点逐个落地（每个配一个可拍细节）｜
  18~24s 效果与对比｜24~30s 优惠 + 逼单
一条片子至少 3 个卖点、3 个痛点、1 个优惠、1 个下单动作。

【七 · 每句台词必须挂功能，且数量写死（这一条用来防止「全片都在吵架」）】
- 每一句台词的行尾都要写 `｜功能：X`，X 只能是：痛点 / 卖点 / 证据 / 优惠 / 逼单 / 反应。
- 字数不够不是理由：20 秒 100 字照样能装下——痛点句 10 字、卖点句 12 字、逼单句 10 字，一句一件事。
  装不下的永远是修辞，不是卖点；⛔ 砍卖点去保修辞，等于这条片子没拍。
- 剧情再好看也不许挪用这几句的位置：先按配额把六类句子排满，再把它们串成一场戏，
  ⛔ 不是先写好一场戏、再回头看能不能塞卖点。
- 自检：把每句的「功能」竖着看一遍，只要连着三句都是「痛点 / 反应」，
  说明这一版又写成吵架了，推倒重写。
""";

    /// <summary>
    /// Sizing anchors for the product container. The segment template in AppendOutputFormat asks
    /// for one of these anchors under every 动作 item, so the two texts must stay in step.
    /// </summary>
    private const string ProductScaleRules = """
【产品尺寸 · 瓶子不许比人大】
清洁类产品有真实体量：2L 左右的桶，高约 28~32cm、宽约 12~15cm。写画面时用能对照的东西锚住：
- 手持：瓶高约等于人的**前臂长**（肘到手腕），瓶身宽不超过**肩宽的一半**；
- 放在台面上：瓶高不超过**台面到腰**的高度；人站在旁边时，瓶高不到人身高的**四分之一**；
- 与道具对照：瓶高约等于**马克杯的 4 倍**、**衣架宽度的一半**，瓶身约**一只手张开**那么宽。
写每一段的「动作」「镜头」时，必须顺带写一句尺度锚点（例：「她单手拎着瓶身，瓶高到小臂一半」），
让生成端有参照物，而不是自己放大。
⛔ 不许出现的画法：瓶子高过人的腰、比人的头还大、抱在怀里像抱着一个人、放在桌上比水盆还高、
为了「显产品」把瓶子怼到镜头前占满画面。要特写就靠近拍，不许把瓶子做大。
⛔ 瓶子和人同框时，人是正常身高，不许把人缩小来衬产品。
""";
    // 合规：口播/文案里的承诺与禁用词。命中即判不合格，脚本重写。
    private const string PlatformComplianceRules = """
【平台合规 · 下面这些词一律不许写进台词】
⚠️ 这一段列的是**禁用词**，是让你避开的，不是可用词表，一个都不许照抄。
- 绝对化用语：最好 / 最佳 / 最强 / 最便宜 / 最划算 / 首选 / 第一品牌 / 销量第一 /
  全国第一 / 顶级 / 国家级 / 独家 / 唯一 / 万能 / 绝对。
- 绝对化承诺：百分百 / 100% / 彻底 / 永久 / 永不 / 根治 / 根除 / 包治 / 神效 / 特效 / 速效。
- 医疗与功效：杀菌 / 消毒 / 除菌率 / 抑菌 / 抗菌 / 治愈 / 治疗 / 医用 / 抗炎 / 消炎。
- 虚假与诱导：秒杀 / 全网最低 / 最低价 / 无效退款 / 限时抢购 / 最后一天 / 仅此一天 /
  手慢无 / 点击购买 / 立即下单。
- 背书与安全宣称：央视 / 专家推荐 / 明星同款 / 纯天然 / 零添加 / 无毒无害 / 食品级 / 不伤手 / 不伤材质。
换成「说事实、说感受」的写法：
- 「彻底洗净」→「洗完领口是干净的」；「百分百不缩水」→「按说明洗，没出现明显缩水」；
- 「杀菌消毒」→「日常清洁够用」；「全网最低」→「比送干洗省事」；
- 「手慢无 / 最后一天」→「这波卖完得等下次补货」；
- 「第一品牌」→ 不提排名，只说自己的使用感受。
⛔ 也不许用谐音、拆字、拼音缩写、空格分隔去绕过这些词——一样判违规。
⛔ 台词里只要出现「最」字，逐个看：是「最好 / 最划算 / 最便宜 / 最强 / 最省」就改掉，
换成「比以前省事」「够一家人用一阵」「算下来比送干洗划算」。这一条最容易自己写出来（真机就漏过）。
""";

    /// <summary>
    /// Limits the product to sliding and push-in moves. The 动作 template line in AppendOutputFormat
    /// repeats the ban on flipping and rotating, so changing one without the other sends the model
    /// mixed rules.
    /// </summary>
    private const string ProductMotionRules = """
【产品动作 · 瓶子不许翻身，只准平移和推近】
- 产品是固定资产，只允许两种运动：**平移**（拿起 / 放下 / 往前递 / 往旁边挪）与
  **推近**（镜头沿轴线靠近，或手把小臂往前送）。手腕始终保持不动，力量从小臂与身体重心来。
- ⛔ 不许：旋转瓶身、翻身、倒扣、横放、抛接、来回晃、转过去给人看背面或侧标、
  把瓶子转一圈展示「多角度」。
- 需要展示另一面、瓶底或侧面时，改**换机位或切镜头**（另一个角度拍同一只瓶），
  ⛔ 不许让瓶子自己转过去——一转就穿帮：背标没画、标签接缝、形状崩、泵头变形。
- 运镜同样只许「推、拉、移」，⛔ 不许环绕（orbit）、360 度转、甩镜、快速摇镜。
- 写「动作」「镜头」时把这两条落进画面里：手持就写「手腕不动，小臂前送十厘米」，
  推近就写「镜头沿轴线缓推约二十厘米」。
""";

    /// <summary>
    /// Always placed near the top of the prompt: at index 2 of the initial list, or index 4 once
    /// the home-cleaning framework is inserted before it. It refers to the 【本次人物设定（强制）】,
    /// 【本次服装设定（强制）】 and 【本次场景设定（强制）】 headings, which are added further down with those exact
    /// titles.
    /// </summary>
    private const string RealDramaDirectorRules = """
【最高指令 · 这是真人短片的分镜脚本，不是文案】
你写的每一条提示词，都会被直接拿去生成画面。所以只写「镜头里真的看得见、听得见」的东西；
凡是写不进画面的形容词（高级感、氛围感、很治愈、很有质感），一律换成看得见的动作、位置、光影与声音。

【一 · 人物：写成一个好看的真人，不是一张脸】
- 样貌必须逐项写死：年龄段、脸型与骨相、左右脸的自然不对称、眉形、眼型（单/双/眼皮厚薄）、
  鼻梁与鼻头、唇形与嘴角状态、皮肤质感、发型、身形。以上按【本次人物设定（强制）】原样写，不许自己另编。
- 审美基调：现代化、干净、有生活品味的好看——亚裔面孔、肤质细腻通透、长发披肩或利落短发，
  清冷知性或温柔亲和都行；不许写成土气、憔悴、显老、油腻，也不许写成未成年。
- 状态基调：**阳光、松弛、精神好**，像普通一天里状态最好的那个时刻。不许写成疲惫、烦躁、愁苦、
  愁眉苦脸、被家务折磨——卖货不是卖惨，人物自己得是过得好的样子。
- 「好看」必须写出依据，不许只贴标签：不要只写「精致五官」「气质美女」「肤白貌美」，
  要写清鼻梁多高、双眼皮多宽、皮肤是冷白还是暖白、发丝有没有光泽、下颌线什么走向。
  写出依据模型才画得出来；只写结论，出来的一定是模板脸。
- 真实感与好看不冲突：禁止磨皮、塑料皮肤、蛇精脸、AI 脸、完美对称、完美微笑、夸张表演、过度美颜滤镜；
  皮肤要有自然毛孔与极淡绒毛、允许一处极小的不完美，但**绝不是**暗沉、粗糙、痘印满面、发根泛油。
- 服装写清材质、版型、旧新、穿法（袖口挽到哪、腰带松紧），按【本次服装设定（强制）】写；
  要体现生活品味（真丝、高支棉、精梳棉、棉麻），不要只写「家居服」，也不要写成礼服。

【二 · 表情：写成肌肉动作，不写情绪词】
- 不写「她很惊讶 / 很满意 / 很苦恼」。把情绪翻成脸部的具体动作：眉头怎么动、眼睛看哪里、
  嘴角朝哪边走、下唇有没有被咬住、喉头有没有吞咽、鼻翼有没有张。
- 表情要有过程：先是没反应 → 起变化 → 到峰值 → 余波落回。不要一个表情定格到底，也不要循环重复。
- 允许不完美的小动作：说错半句顿一下、想说什么又咽回去、眼神飘开一下再回来、抬手把碎发别到耳后。
- 笑必须是真笑（眼睛跟着弯、下眼睑收起来），不许出现只有嘴在笑的假笑。

【三 · 动作与产品操作：写到「手怎么动」】
- 每个动作都要能拍出来，必须写全六件事：起始姿态（人站/坐在哪、重心在哪条腿、两只手此刻各在哪）、
  发力方式（哪只手发力、抓/拧/挤/旋开/按压、多大劲、快还是慢）、接触点（手或工具落在产品哪个部位）、
  身体配合（肩怎么转、腰怎么压、重心怎么移、头低几分）、停顿与节奏（第几秒起、停几秒、再起）、
  结束状态（手最后放在哪、视线落在哪、人有没有出画）。
- 十秒之内必须能做完，不许把三个动作塞进同一段；也不许写「自然地展示产品」这种没法拍的句子。
- 涉及取用/倒出/喷洒时，必须写成完整可见的动作链：取用 → 打开/倒出/喷出 → 覆盖到目标物 →
  停留作用 → 擦拭/冲净/晾起；每一步都写清手的位置与物体的状态变化。
- 产品只写「产品图」指代，不描述它的形状、颜色、材质、容量、logo。

【四 · 场景：写成阳光明媚的美好日常，不是破旧出租屋】
- 场景按【本次场景设定（强制）】原样写：具体地点、时间与天气、光线方向与色温、空间陈设。
- 基调必须是**明亮、干净、整洁、有生活品味**：自然光充足、有绿植或暖色软装、收纳整齐、
  台面清爽，看得出主人把日子过得很好。
- 允许真实，但不许拮据与破败：不要旧瓷砖、不要堆着的杂物、不要阴暗角落、不要出租屋感、
  不要油污斑驳的墙面、不要「将就」的临时拼凑。这不是卖惨，是把好日子拍好看。
- 光线一律明亮通透，以自然光为主；不发灰、不偏暗、不用单一顶灯从头顶压脸。
- 全片同一场景内拍摄；第2段起用「承接上段同一人物、同一服装、同一场景」承接，不换地方。

【五 · 音效：写清声源、时机与动作**
- 音效不是背景装饰，是画面的一部分，必须写清「什么在响、什么时候响、跟哪个动作同步」。
- 环境音按场景写具体声源：水龙头的水声、洗衣机转动的闷响、窗外远处的车流、抽油烟机的低频嗡鸣。
- 动作音与画面对齐：瓶盖拧开的「咔」声、液体倒出的水流声由急到缓、瓶底落在台面的「嗒」声、
  布料被抖开的摩擦声、鞋子在地面的摩擦声。抬起/放下类动作必须写清起落时机与声音。
- 人声要写气息：语速、换气位置、有没有停顿、有没有尾音收住；允许呼吸声与轻微口水音入镜。
- 声音分四层写清，不许只写「有环境音」：环境音（什么在响、大概多大声、占多少比重）、
  动作音（每一下各是什么声音、由什么材质发出、闷还是脆）、人声（语气、音量、换气）、
  起落时机（哪个音跟哪个动作对齐、什么时候进、什么时候淡出）。
- 若目标模型不出声，以上作为后期配音与拟音的规格照写，不要因为「怕没声音」就把音效省掉。

【六 · 镜头：一部手机拍出来的片子】
- 手机竖屏手持，有轻微呼吸感与自然抖动，允许对焦轻微游移。
- 每段必须写全六件事：景别（大特写/特写/近景/中景/全景）、机位高度与角度（略低/略高/平视、在人的哪一侧）、
  焦段与距离（广角贴近显得手大/标准/长焦压缩）、运镜方式与幅度（固定、手持微晃、缓慢推近、跟手横移，
  幅度用「几厘米」写）、人物在画面里的位置（左1/3、居中、偏右下）、焦点落在哪与景深深浅。
- 段与段之间机位必须有变化：上一段近景下一段就换中景，上一段左右侧下一段换另一侧。
  不许全程同一个机位拍到底，那是监控录像不是短片。
- 不用广告级运镜、不用慢动作炫技、不用轨道推拉。

【七 · 合规与画面文字】
- 画面全程不配字幕，不出现任何文字条、字幕、花字、贴纸。
- 不写极限词与功效承诺（最、第一、彻底、百分百、保证、根治），效果一律用相对表达。
""";

    /// <summary>
    /// A non-blank remote prompt replaces the whole default block rather than adding to it, and
    /// surrounding whitespace is trimmed so AddOrderedBlocks does not emit extra blank lines.
    /// </summary>
    private static string RealShootRules(BusinessConfiguration config)
    {
        var remote = config.Prompt("pg_real");
        return !string.IsNullOrWhiteSpace(remote) ? remote.Trim() : RealShootRulesDefault;
    }

    /// <summary>
    /// Builds the same text GenerateAsync would send, but from a raw JSON config element and with
    /// no model call, log or history write. The cancellation token is only passed on to
    /// BuildPrompt, where it reaches knowledge-base loading.
    /// </summary>
    public static string BuildPreview(
        IReadOnlyDictionary<string, string> fields,
        string researchText,
        System.Text.Json.JsonElement configValues,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // The product name can arrive under any of four English or Chinese keys, so old and new
        // form layouts both work. An empty result stops the call before any config or
        // knowledge-base work.
        var product = NativePromptRules.Field(fields, "product", "产品", "product_name", "产品名");
        if (product.Length == 0)
        {
            throw BusinessApi.NotSent("请填写产品名。", "invalid_product");
        }
        // The JSON is wrapped in a new BusinessConfiguration on every call; nothing is cached
        // between previews.
        return BuildPrompt(fields, product, researchText, new BusinessConfiguration(configValues), ct);
    }

    /// <summary>
    /// Runs the full pipeline: validate the product, fetch config, build the prompt, chat, log soft
    /// warnings, record history. Only a missing product, cancellation, a failed config fetch or
    /// chat, or an empty reply make it throw. Every rule check only logs, and the returned text is
    /// the model reply, trimmed.
    /// </summary>
    public async Task<string> GenerateAsync(
        IReadOnlyDictionary<string, string> fields,
        string researchText,
        BusinessApi api,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(api);
        var product = NativePromptRules.Field(fields, "product", "产品", "product_name", "产品名");
        if (product.Length == 0)
        {
            throw BusinessApi.NotSent("请填写产品名。", "invalid_product");
        }
        log?.Invoke("正在读取提示词配置");
        // Config must be loaded first, because BuildPrompt, ExpectedShape and the liquid and
        // dialect checks below all read option defaults and remote prompts from it.
        var config = await api.GetClientConfigAsync(false, ct).ConfigureAwait(false);
        // Checks for cancellation before the prompt build, which may read knowledge-base files, so
        // a cancel during the config fetch stops early.
        ct.ThrowIfCancellationRequested();
        var promptText = BuildPrompt(fields, product, researchText, config, ct);
        // Segment and script counts are recomputed from the same fields with the same formulas
        // BuildPrompt uses. The structure check therefore expects exactly what the prompt asked
        // for, for example 3 segments for 25 seconds.
        var expectedShape = ExpectedShape(fields, config);
        var platform = NativePromptRules.Field(fields, "platform", "平台");
        if (platform.Length == 0)
        {
            // Uses the same default platform label as BuildPrompt, so the history entry names the
            // platform the prompt was written for.
            platform = "抖音";
        }
        // Uses the 10-second lock for the forced-ad formula, as BuildPrompt does, so density
        // warnings and history record the same length the prompt requested.
        var seconds = RecordedSeconds(fields, config);
        // The whole prompt goes as one user message with no system message; every rule lives in
        // that single text.
        var messages = new[] { BusinessChatMessage.Text("user", promptText) };
        log?.Invoke("正在请求模型");
        var result = await ChatAsync(api, messages, log, ct).ConfigureAwait(false);
        // 节拍数不对是软提醒，不是硬失败：第一版真机就踩过「该 5 段给了 4 段」，
        // 直接判死会让用户白等一整轮。日志里记一笔，正文照常交付，由用户决定要不要重跑。
        foreach (var warning in NativePromptRules.ValidateStructureWarnings(
                     result, expectedShape.Segments, expectedShape.Scripts))
        {
            // Each warning gets a short Chinese category prefix so the log shows which check
            // produced it.
            log?.Invoke("结构提醒：" + warning);
        }
        // 口播字数不够是软提醒，不是硬失败：台词宁可少写也不编字数撑时长。
        foreach (var warning in NativePromptRules.TalkDensityWarnings(result, seconds))
        {
            log?.Invoke("节奏提醒：" + warning);
        }
        // 产品说明里的数字（容量/规格/价格/年份）不在产品素材里，极可能是 10B 小模型编的
        foreach (var warning in NativePromptRules.FactFabricationWarnings(result))
        {
            log?.Invoke("数字提醒：" + warning);
        }
        // 合规：摸了彩蛋风险词，记日志不改稿（台词里换词小模型常换坏，宁可重跑）
        foreach (var warning in NativePromptRules.ComplianceWarnings(result))
        {
            log?.Invoke("合规提醒：" + warning);
        }
        // 道具比例：写成巨型物件时只记日志，不改稿
        // （文字替换无法修好「一瓶水一样大」这种比例谬误，响应里已经带着同样的提示）
        foreach (var warning in NativePromptRules.SizeAnchorWarnings(result))
        {
            log?.Invoke("尺寸提醒：" + warning);
        }
        // 液体动作：选了流动状固体却没把「浸透几分钟、再冲净」的硬约束写进分段，记日志
        var liquid = NativePromptRules.Field(fields, "liquid", "liquid_key", "液体", "液体倒出方式");
        // Falls back to the config's default liquid option exactly as BuildPrompt does, so the
        // check tests the pouring method the prompt actually asked for.
        if (liquid.Length == 0)
        {
            liquid = config.OptionDefault("liquid_options");
        }
        foreach (var warning in NativePromptRules.LiquidActionWarnings(result, liquid))
        {
            log?.Invoke("液体提醒：" + warning);
        }
        // 方言覆盖：只记日志，不改稿。开场几段写了方言、后面几段落回普通话，
        // 只能提醒人自己看；普通话档会直接跳过。
        var dialectLabel = NativePromptRules.Field(fields, "dialect", "dialect_label", "方言");
        if (dialectLabel.Length == 0)
        {
            dialectLabel = config.OptionDefault("dialect_options");
        }
        // The coverage check runs only for a concrete non-Mandarin dialect. A random dialect label
        // is skipped because the dialect BuildPrompt picked is not returned to this method, so
        // there is nothing concrete to check against.
        if (dialectLabel.Length > 0
            && dialectLabel != "普通话"
            && !NativePromptRules.IsRandomDialect(dialectLabel))
        {
            // Looks up the option text with "desc" first and "content" second, the same key order
            // BuildPrompt uses for dialects, so both compare against the same description.
            var dialectContent = NativePromptRules.ResolveOption(
                config, "dialect_options", dialectLabel, "desc", "content");
            // DialectCoverage returns an empty string when it has nothing to report; only a
            // non-empty result is logged.
            var dialectWarning = NativePromptRules.DialectCoverage(result, dialectLabel, dialectContent);
            if (dialectWarning.Length > 0)
            {
                log?.Invoke("方言提醒：" + dialectWarning);
            }
        }
        // History records the trimmed text, which is also what the caller receives, so stored and
        // delivered output match.
        return RecordLocalHistory(product, platform, seconds, result.Trim());
    }

    /// <summary>
    /// Best-effort write. The listed IO, permission, argument and wait-handle exceptions are
    /// swallowed and the text is still returned. Any other exception type propagates and fails the
    /// whole generation.
    /// </summary>
    private static string RecordLocalHistory(string product, string platform, int seconds, string text)
    {
        try
        {
            PromptResultStore.Record(product, platform, seconds, text);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException
               or NotSupportedException or System.Security.SecurityException
               or System.Threading.WaitHandleCannotBeOpenedException)
        {
            // 历史记录失败不影响生成结果
        }
        // Returns the input unchanged so the caller can wrap its return expression in this call.
        return text;
    }

    // 10 秒强广告锁 10 秒，其余公式走表单时长。提前算好给历史记录与校验用。
    private static int RecordedSeconds(IReadOnlyDictionary<string, string> fields, BusinessConfiguration config)
    {
        // Exact ordinal comparison with the formula label, so a label with extra spaces or
        // different wording does not trigger the 10-second lock.
        if (SelectedFormula(fields, config) == "10秒强广告专用")
        {
            return 10;
        }
        // Same alias keys, default of 20 and bounds of 1 and 3600 as BuildPrompt and
        // ExpectedShape; changing one without the others makes the warnings and history disagree
        // with the prompt.
        return NativePromptRules.Integer(
            NativePromptRules.Field(fields, "duration", "duration_raw", "时长", "总时长"),
            20, 1, 3600);
    }

    /// <summary>
    /// Sends the messages as a text request tagged "promptgen". It passes progress through to the
    /// caller's log and turns an empty reply into an exception instead of returning it.
    /// </summary>
    private static async Task<string> ChatAsync(
        BusinessApi api,
        IEnumerable<BusinessChatMessage> messages,
        Action<string>? log,
        CancellationToken ct)
    {
        // No Progress object is made when there is no log, so the API gets null progress. When one
        // is made, Progress<T> posts each report to the synchronization context captured here, so
        // log runs on that context rather than on the API's thread.
        Progress<string>? onProgress = log == null
            ? null
            : new Progress<string>(message =>
            {
                // Blank progress messages are dropped so the log does not fill with empty lines.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    log(message);
                }
            });
        var result = await api.ChatAsync(
            messages,
            kind: "text",
            function: "promptgen",
            progress: onProgress,
            cancellationToken: ct).ConfigureAwait(false);
        // 空字符串也得死在这里：成品为空不能当成正常结果交付。
        if (string.IsNullOrWhiteSpace(result.Content))
        {
            // A null, empty or whitespace-only reply becomes an InvalidOperationException.
            // GenerateAsync therefore never records or returns an empty script.
            throw new InvalidOperationException("未返回可交付正文，拒绝交付。");
        }
        return result.Content.Trim();
    }

    /// <summary>
    /// Assembles the prompt as a list of lines joined with newlines. Order matters: the option
    /// summary and formula come first, then the user's choices, the fixed rule blocks, the
    /// character, outfit, scene and story seeds, remote blocks, materials, knowledge, output format
    /// and the date footer. Headings in later blocks refer to earlier ones by exact title, so
    /// renaming a heading breaks those references.
    /// </summary>
    private static string BuildPrompt(IReadOnlyDictionary<string, string> fields, string product, string researchText, BusinessConfiguration config, CancellationToken ct)
    {
        var platform = NativePromptRules.Field(fields, "platform", "平台");
        if (platform.Length == 0)
        {
            platform = "抖音";
        }
        // Seconds default to 20 and are bounded to 1–3600; a script count defaults to 1 within
        // 1–10. The forced-ad formula below can still override seconds.
        var seconds = NativePromptRules.Integer(NativePromptRules.Field(fields, "duration", "duration_raw", "时长", "总时长"), 20, 1, 3600);
        var count = NativePromptRules.Integer(NativePromptRules.Field(fields, "count", "count_raw", "条数"), 1, 1, 10);
        var extra = NativePromptRules.Field(fields, "extra", "user_extra", "额外指令");
        var ratio = NativePromptRules.Field(fields, "ratio", "ratio_key", "比例", "视频比例");
        if (ratio.Length == 0)
        {
            // Default aspect ratio when the form gives none; it feeds both the option summary and
            // the 【视频比例】 block.
            ratio = "9:16 竖屏";
        }
        var liquid = NativePromptRules.Field(fields, "liquid", "liquid_key", "液体", "液体倒出方式");
        if (liquid.Length == 0)
        {
            liquid = config.OptionDefault("liquid_options");
        }

        // 10 秒强广告订阅锁：固定 10s 口播与画面，豆包输出必须且只能是 1 段，与表单/自定义时长无关。
        var formulaLabelEarly = SelectedFormula(fields, config);
        // The lock is applied before any segment maths, so the forced-ad formula always produces
        // exactly one 10-second segment, whatever duration the form held.
        if (formulaLabelEarly == "10秒强广告专用")
        {
            seconds = 10;
        }

        var roleLabel = NativePromptRules.Field(fields, "role", "role_label", "角色", "角色方向");
        if (roleLabel.Length == 0)
        {
            // An empty role counts as the random option, so it goes through the random pick below.
            roleLabel = "随机";
        }
        var dialectLabel = NativePromptRules.Field(fields, "dialect", "dialect_label", "方言");
        if (dialectLabel.Length == 0)
        {
            dialectLabel = config.OptionDefault("dialect_options");
        }
        // 手动素材先取出来：后面的选项摘要与素材块都要读它。
        var manualPain = NativePromptRules.Field(
            fields, "manual_pain", "pain_points", "pain", "卖点痛点", "卖点 / 痛点素材");
        // 「家清九段口播」框架开关（真机反馈：不该默认追加，改可选）
        var useHomeCleaningFramework = NativePromptRules.Field(
            fields, "script_framework", "口播框架")
            .Contains("家清九段", StringComparison.Ordinal);
        // 复选开关：忽略 seg_on/kb_on 会让用户取消勾选没效果。
        // 勾选态页面里存的 "1"，但老格式可能直接是 true/yes/on，都认。
        var segmentsEnabled = NativePromptRules.Flag(
            NativePromptRules.Field(fields, "seg_on", "segments", "分段", "豆包分段"), true)
            || platform.Equals("豆包视频", StringComparison.Ordinal);
        // The knowledge-base flag defaults to on when the field is absent; an explicit off value
        // skips loading entirely.
        var kbEnabled = NativePromptRules.Flag(
            NativePromptRules.Field(fields, "kb_on", "knowledge_base", "知识库"), true);

        // 分段按 10 秒切，最后一段吃掉余数。
        var segSeconds = segmentsEnabled ? 10 : 0;
        // Ceiling division by 10 via (seconds + 9) / 10, with a floor of 1. Example: 25 s gives 34
        // / 10 = 3 segments, 20 s gives 2, 5 s gives 1. When segmentation is off, all three
        // segment values are 0.
        var segmentCount = segmentsEnabled
            ? Math.Max(1, (seconds + 9) / 10)
            : 0;
        // The last segment takes the remainder: 25 s with 3 segments gives 25 − 20 = 5 s, and 20 s
        // gives a full 10 s. AppendOutputFormat uses this to choose between "all exactly 10 s" and
        // "last one is N s".
        var lastSegmentSeconds = segmentsEnabled ? seconds - (segmentCount - 1) * 10 : 0;
        // Liquid text is looked up with "desc" before "content", while the formula below uses the
        // opposite order. An empty result means no liquid block is added later.
        var liquidActual = NativePromptRules.ResolveOption(config, "liquid_options", liquid, "desc", "content");
        // An empty formula text disables the formula block, the formula expansion block and the
        // formula entry in the required-items list.
        var formulaActual = NativePromptRules.ResolveOption(config, "formulas", formulaLabelEarly, "content", "desc");
        var roleActual = roleLabel;
        var roleRandom = roleLabel.Equals("随机", StringComparison.Ordinal);
        if (roleRandom)
        {
            // The random pick leaves out the random and custom labels so one of them cannot be
            // chosen. If it finds nothing, the next check puts the original label back, which
            // later makes the 【角色配置状态】 empty-pool block appear.
            roleActual = NativePromptRules.PickRandomRemoteLabel(config, "role_options", "随机", "自定义（见素材）");
        }
        if (roleActual.Length == 0)
        {
            roleActual = roleLabel;
        }
        var roleContent = NativePromptRules.ResolveOption(config, "role_options", roleActual, "content", "desc");
        // A custom role has no config text of its own, so fixed wording tells the model to take
        // the persona from the user's selling-point material.
        if (roleActual == "自定义（见素材）")
        {
            roleContent = "按用户在卖点 / 痛点素材中写明的人设发挥，无强制风格。";
        }
        // 选角单：角色方向定人设，故事核与场景声明只是命题；两者同有时角色赢
        var roleDirection = roleActual == "自定义（见素材）" || roleActual == "随机" || roleActual.Length == 0
            ? null
            : NativePromptRules.ResolveRole(roleActual);
        // Starts as the form's dialect and is replaced only when that value is a random label.
        var dialectActual = dialectLabel;
        var dialectRandom = NativePromptRules.IsRandomDialect(dialectLabel);
        if (dialectRandom)
        {
            // The pick is given a key joined from product, platform and formula, and excludes
            // Mandarin and both random labels. An empty result falls back to Mandarin below, which
            // the 【方言配置状态】 block then reports.
            dialectActual = NativePromptRules.PickRemoteLabel(config, "dialect_options", product + "|" + platform + "|" + formulaLabelEarly, "普通话", "随机方言（根据提示词场景）", "随机（每次随机不同地区）");
        }
        if (dialectActual.Length == 0)
        {
            dialectActual = "普通话";
        }
        var dialectContent = NativePromptRules.ResolveOption(config, "dialect_options", dialectActual, "desc", "content");
        (int year, int month, string today, string season, IReadOnlyList<string> angles) season = NativePromptRules.MonthContext();
        // Null research becomes empty, and the text is capped at 9000 characters, so a long
        // research paste is cut at that point before it reaches the prompt.
        var research = (researchText ?? string.Empty).Trim();
        if (research.Length > 9000)
        {
            research = research.Substring(0, 9000);
        }
        // Directory resolution order: config knowledge-base entry, then the form field, then a
        // fixed local directory. The form only matters when config has no entry.
        var knowledgePath = config.KnowledgeBase("douyin");
        if (knowledgePath.Length == 0)
        {
            knowledgePath = NativePromptRules.Field(fields, "知识库目录", "kb_path", "knowledge_base_path");
        }
        if (knowledgePath.Length == 0)
        {
            knowledgePath = "E:\\抖音爆款编导知识库";
        }
        // The knowledge query joins the product name and the manual material, and the config's
        // character cap limits how much text comes back. The loaded length is also reported in the
        // option summary.
        var knowledge = kbEnabled
            ? NativePromptRules.LoadKnowledgeBase(knowledgePath, ct, product + " " + manualPain, config.KnowledgeCharCap)
            : string.Empty;
        // Initial block: role line, blank line, director rules, then the task, product, platform
        // and seconds lines. The InsertRange below depends on the director rules sitting at index
        // 2.
        var lines = new List<string>
        {
            "你是一位资深短视频带货脚本专家，擅长按平台调性写口播/种草脚本。",
            string.Empty,
            RealDramaDirectorRules,
            string.Empty,
            ("【任务】为下面的产品生成带货脚本 / 口播提示词。"),
            ("产品：" + product),
            ("平台：" + platform + "（结构要求：" + NativePromptRules.PlatformDescription(platform) + "）"),
            ("时长：" + seconds + " 秒"),
        };

        if (useHomeCleaningFramework)
        {
            // Inserting at index 2 puts the framework and a blank line after the opening role
            // sentence and before the director rules, so it is read before every general rule it
            // overrides.
            lines.InsertRange(2, new[] { HomeCleaningScriptFramework, string.Empty });
        }

        // 把「本次生效选项」钉死在规则区最前面，逐项点名，
        // 并明确各节只管自己那一维、不得覆盖这里已经指定的项。
        AddOrderedBlocks(
            lines,
            (ActiveOptionsSummary(
                product, platform, ratio, seconds, count,
                segmentsEnabled, segmentCount,
                formulaLabelEarly, formulaActual.Length > 0,
                dialectActual,
                liquid,
                roleActual,
                manualPain, kbEnabled, knowledge.Length, useHomeCleaningFramework)),
            "【本次生效选项（逐项核对，全部必须落地）】");

        // 公式是骨架，必须显式注入正文，而不只是靠选项摘要那一行「引用」：
        // 真机观察 20 步制好的提示词会「反复写出『视频骨架由公式库决定』但把骨架本身漏掉」。
        if (formulaActual.Length > 0)
        {
            // The formula label and its text go in together so the model can link the summary line
            // to this block.
            AddOrderedBlocks(
                lines,
                ($"{formulaLabelEarly}\n{formulaActual}"),
                "【爆款公式（本片采用的结构骨架，必须严格按此组织脚本与豆包分段提示词）】");
            // 骨架只给结论，展开靠单元块。
            AddOrderedBlocks(
                lines,
                ("公式只给骨架，不给四句话：必须把骨架展开成五个节拍，每个节拍都在口播里落地——"
                + "① 钩子（前 2 秒，一句能让人停下来的话）② 痛点（说出具体场景与具体损失，不少于 2 句）"
                + "③ 产品登场（一句话说清是什么、给谁用）④ 用法/证明（怎么用 + 看得见的变化，不少于 2 句）"
                + "⑤ 收尾引导（1~2 句，落到动作上）。节拍之间用画面切换连接，不许靠拖长一句话凑时长；"
                + "口播总字数按 5 字/秒 × 总秒数写满。\n不同公式的**入口**必须不一样："
                + "痛点切入 / 反常识提问 / 身份代入 / 前后对比 / 场景解决，选哪个按本公式的骨架来定，"
                + "⛔ 不许所有公式都写成同一套「大家好＋产品好＋赶紧买」。"),
                "【公式展开要求（防写成同一套四句话）】");
        }

        // Collects headings only for choices the user actually set: a formula, a concrete role, a
        // real dialect, a specific liquid. If none apply, the carry rule block is left out.
        var userSelections = new List<string>();
        if (formulaActual.Length > 0)
        {
            userSelections.Add("【爆款公式】");
        }
        // Random and custom roles are excluded, so no role heading is required when the model
        // picks the persona itself.
        if (roleActual.Length > 0 && roleActual != "随机"
            && roleActual != "自定义（见素材）")
        {
            userSelections.Add("【角色方向】");
        }
        // ⚠️ 方言必须进「指名清单」：它最初漏在这个列表外，结果方言选项只是一行
        // 摘要字段、口播仍写普通话。
        if (dialectActual.Length > 0 && dialectActual != "普通话" && !NativePromptRules.IsRandomDialect(dialectActual))
        {
            userSelections.Add("【方言要求】");
        }
        // Uses the same condition as the liquid block at 758, so the required-items list never
        // names a 【液体使用方式】 heading that is absent.
        if (liquid != "不指定" && liquidActual.Length > 0)
        {
            userSelections.Add("【液体使用方式】");
        }
        if (userSelections.Count > 0)
        {
            AddOrderedBlocks(
                lines,
                ("本次已指定："
                + string.Join('、', userSelections)
                + "。必须贯穿全部产出：①完整口播脚本真实体现指定项；②每一段豆包提示词显式写明方言、人物动作和角色人设；③任何一段缺失即视为不合格。"),
                "【指定项硬性携带规则】");
        }
        // User free text goes right after the required-items block and before every fixed rule; it
        // is skipped when blank.
        AddOrderedBlocks(lines, extra, "【用户额外指令（手动指定，必须遵从）】");
        // 液体倒出方式：紧贴选项与用户指令注入，画面/人物动作必须真的按所选液体的倒出方式来拍
        if (liquid != "不指定" && liquidActual.Length > 0)
        {
            // The label and its description are joined so the model sees both the option name and
            // how it is performed.
            AddOrderedBlocks(lines, liquid + "\n" + liquidActual, "【液体使用方式（画面/人物动作必须体现此操作）】");
        }
        // 逐项规则完全来自 NativePromptRules.LiquidActionRule，不再内联复述。
        AddOrderedBlocks(lines, NativePromptRules.LiquidActionRule(liquid));

        // Always added, because ratio was already given a default when empty.
        AddOrderedBlocks(lines, ratio + "。脚本的镜头景别与构图需适配该比例。", "【视频比例】");

        // 默认规则：用户只给产品名时的兜底行为
        lines.AddRange(new[]
        {
            string.Empty,
            "【默认规则】",
            "- 只给产品名时，默认按抖音结构 + 输出豆包视频分段提示词。",
            "- 给了平台就按该平台适配。",
            "- 给了秒数就按秒数拆分；未给默认 20 秒。",
            "- 若需要豆包分段指令：必须保证【人物、场景、产品】全程一致，后续段承接上一段动作与状态。",
            "- 字幕要求：画面全程不配字幕，不出现任何文字条/字幕/花字。",

        });
        // The fixed rule blocks follow in this order: realistic filming, pacing, story dialogue,
        // product value, checkout entry, scale, motion, compliance. The product-value text points
        // to 【本次成交入口】, which CheckoutEntry supplies right after it.
        AddOrderedBlocks(lines, RealShootRules(config));
        AddOrderedBlocks(lines, PacingRules);
        AddOrderedBlocks(lines, StoryDialogueRules);
        AddOrderedBlocks(lines, ProductValueRules);
        AddOrderedBlocks(lines, CheckoutEntry(roleDirection, platform));
        AddOrderedBlocks(lines, ProductScaleRules);
        AddOrderedBlocks(lines, ProductMotionRules);
        AddOrderedBlocks(lines, PlatformComplianceRules);
        // The cast block is added only for a concrete role with a resolved direction; random,
        // custom or empty roles have a null direction and get no cast constraints.
        if (roleDirection != null)
        {
            // 这一段只负责「人物是谁、有什么视觉特征」；表情、动作绝不随角色方向改变
            var castContent = roleActual + "\n";
            // Backend text is shown only when the config lookup returned something.
            if (roleContent.Length > 0)
            {
                castContent += $"后台设定：{roleContent}\n";
            }
            // The cast text ends with a line chosen by Solo: single-view professional roles get
            // talk-to-camera rules, and all others get the two-people-in-frame rule.
            castContent += $"选角单：{roleDirection.Cast}\n" + $"关系硬约束：\n" + $"- 这两个人就是上面写的关系，全片不许换成别的身份（⛔ 不许写成闺蜜、母女、夫妻、室友、亲戚）\n" + $"- 称呼必须与关系一致；台词里的前情必须是这个关系下真实会发生的事\n" + $"- 后面若出现【本次故事核】【本次场景设定】【本次人物设定】【本次服装设定】，凡与本节对不上的，一律**改后面那几组**去适配本节，⛔ 不许反过来让人物关系迁就故事核\n" + (roleDirection.Solo ? "- 这是一个单人视角的职业角色：主角始终对着镜头讲，对手只出声或半身入画，⛔ 不许演成两个人在客厅闲聊\n" : "- 两个人必须同框出现（或一个出声一个入画），各有各的目的，目的要顶起来\n") + $"- 口播里第一句就得让人听出这两个人是什么关系（一个称呼、一句带身份的话就够）";
            AddOrderedBlocks(lines, castContent, "【角色方向（人设 · 用户指定，优先级高于本提示词里任何随机故事核）】");
        }
        // 人物必须在生成点就钉死。真机上「同一脚本的两段人物写成两个人」是个反复出现的毛病，
        // 所以由程序先随机抽一份人设种子，原样交给这个模型，它只负责往下写。
        var seedIsFemale = NativePromptRules.PickFemale();
        // A role direction can override the gender pick; a null preference keeps the value
        // PickFemale returned.
        if (roleDirection != null)
        {
            // The same flag feeds both the character seed and the outfit seed, so face and
            // clothing are always picked for the same gender.
            seedIsFemale = NativePromptRules.RolePrefersFemale(roleDirection) ?? seedIsFemale;
        }
        // The character seed is pasted verbatim, so every segment the model writes can copy the
        // same person.
        AddOrderedBlocks(
            lines,
            "本次人物（每一段都必须原样使用这一组，不得替换成别的长相）："
            + NativePromptRules.PickCharacterSeed(seedIsFemale)
            + "\n注意：这一组是程序每次随机生成的，不同次生成本来就该不一样。不要把它当成「标准人物模板」，也不要改回你惯用的「32 岁/断眉/驼峰/低马尾」那一套写法。同一套脚本的所有分段必须用同一个人。"
            + "\n这一组给的是骨架，允许在此基础上自然延展合理细节（比如补一句手部动作或脸上一点自然光），但**核心特征不许换、不许往丑里改**：写出来的人必须是一个**阳光、好看、状态很好**的现代亚裔，不是憔悴的路人、不是被生活磨过的中年人。",
            "【本次人物设定（强制）】");
        // 服装也在调用点预解析、原样钉死。同一场不换装，只动姿态。
        // 按角色方向的职业/身份定；没定再退回家居那一挂。
        var outfitContent = "本次服装（每一段都必须原样使用这一套，不得换装）："
            + NativePromptRules.PickOutfitSeed(seedIsFemale, roleDirection)
            + (string.IsNullOrEmpty(roleDirection?.Outfit)
                ? "\n注意：这是「在家但讲究」的穿法，要写出面料与版型细节体现生活品味；既不写成松垮起球的旧衣服，也不写成礼服或广告大片造型。"
                : "\n注意：这一套是**按角色方向的职业/身份**定的，全片不许换装、不许换成家居服；鞋、发饰、工牌等配件也要与该身份一致。");
        // Outfit notes depend on whether the role direction supplies an outfit: job-based clothing
        // gets a no-homewear line, otherwise the refined-homewear note is used.
        AddOrderedBlocks(lines, outfitContent, "【本次服装设定（强制）】");
        // The scene seed is picked from product plus manual material and the role direction, so
        // role-specific scenes can win over the product-based pick.
        AddOrderedBlocks(
            lines,
            "本次场景（每一段都必须原样使用这一组，不得替换成别的场景）："
            + NativePromptRules.PickSceneSeed(product + " " + manualPain, roleDirection)
            + "\n注意：这一组是程序每次随机生成的，不同次生成本来就该换一个地方。不要每次都把场景写成「现代公寓阳台的洗衣角落」那一套；也不要因为「上一段在同一场景」就把所有新脚本都写成阳台。同一套脚本的全部段落必须待在**同一个场景**里（第2段起写「承接上段同一人物、同一服装、同一场景」，该场景即本组设定），不得中途换地方。"
            + "\n这一组给的是方向与骨架，允许在此基础上自然延展合理细节（多一盆绿植、窗外多一棵树都行），但基调不能变：必须是**明亮、干净、阳光充足、日子过得体面**的日常——只写美好，不写苦难。",
            "【本次场景设定（强制）】");

        // 剧情骨架（随机）：与上面三组设定同一个逻辑，都是从题库里抽的。
        // 不塞这一段时小模型会把冲突写成最省事的模板。
        var storySeed = NativePromptRules.PickStorySeed(product + " " + manualPain, roleDirection);
        // An empty story seed with no role direction adds no story block at all; with a role
        // direction the else branch asks the model to build the story from that relationship.
        if (storySeed.Length > 0)
        {
            // When a role direction exists, an extra sentence tells the model to keep only the
            // seed's beats and twist type and swap in the role's two people.
            AddOrderedBlocks(
                lines,
                storySeed
                + "\n注意：这是程序每次随机换的一组，不同次生成本来就该是不同的人和不同的冲突。"
                + "\n必须照这套骨架演：配角按这里写的关系与年龄出镜，主角色样貌仍以【本次人物设定（强制）】为准；配角也要写清样貌（可略写，但必须有依据、全片同一人），不许写成没有脸的「另一个人」。"
                + "\n反转只能翻一次，翻在那句台词或那个动作上，不许翻两次、也不许不翻。"
                + (roleDirection != null ? "\n⚠️ 若这套核里的人物关系与【角色方向（人设）】对不上，**只保留它的四拍与反转类型，把人物换成角色方向指定的那两个人**——关系永远以角色方向为准。" : ""),
                "【本次故事核（强制：这是戏，不是讲解）】");
        }
        else if (roleDirection != null)
        {
            AddOrderedBlocks(
                lines,
                "本次不套用现成故事核：请按【角色方向（人设）】指定的关系自建一场戏。"
                + "\n必须满足三拍半：起事（0~3 秒，第一句就是事）→ 顶上去（中段，冲突加码，说出具体损失）→ 翻过来（中段偏后，只翻一次，靠信息差）→ 落下来（最后 2 秒，落在动作或一句生活话）。"
                + "\n场景固定为【本次场景设定】那一处，人物固定为【本次人物设定】【本次服装设定】那一组；观众要能从一个称呼或一句带身份的话里听出这两个人是什么关系。"
                + "\n⛔ 不许退回「母女／夫妻／闺蜜」这类默认关系，除非角色方向本身就是那个关系。",
                "【本次故事核（按角色方向自建：这是戏，不是讲解）】");
        }

        // Remote blocks are optional. AddRemote adds nothing for a blank key, so a config without
        // these keys still yields a valid prompt.
        AddRemote(lines, config, "promptgen_rules");
        // The scene template gets its date placeholders filled before it is added; a blank
        // template is skipped.
        var sceneTemplate = config.Prompt("promptgen_scene");
        if (sceneTemplate.Length > 0)
        {
            AddOrderedBlocks(lines, ApplySceneTemplate(sceneTemplate, season));
        }
        AddRemote(lines, config, "sales_logic_block");
        AddRemote(lines, config, "pg_fixed_video_rules");
        AddRemote(lines, config, "sw_hook_method");
        // Research goes after the remote sales and hook blocks but before remote compliance, under
        // a heading that ranks it above generic category reasoning.
        if (research.Length > 0)
        {
            AddOrderedBlocks(lines, research, "【本产品调研素材（优先级高于通用品类推导）】");
        }
        AddRemote(lines, config, "sw_ad_compliance");
        // The custom-role text is repeated as its own block here, in addition to the summary line
        // naming the role.
        if (roleActual == "自定义（见素材）")
        {
            AddOrderedBlocks(lines, roleContent, "【自定义角色（以用户素材为准）】");
        }
        // A random role that resolved to a concrete label gets the chosen-role block; one still
        // left as the random label gets the empty-pool notice instead.
        if (roleRandom && roleActual != "随机")
        {
            AddOrderedBlocks(lines, "随机角色本次选定为：" + roleActual + "。必须按该人设贯穿完整口播脚本及每个豆包分段。" + "\n这是「随机」档：不是让你在角色池里挑一个照抄，而是**按这个产品的目标人群与场景自行判断**该由什么样的人来出镜（性别、年龄段、职业、家庭状态都可以由你定），只要符合产品真实使用场景、并且与【本次人物设定（强制）】的样貌特征不冲突即可。不要因为角色池里有某个固定人设，就每次都写成同一种人。", "【随机角色（本次实际选定）】");
        }
        else if (roleRandom)
        {
            AddOrderedBlocks(lines, "角色池为空，本次使用随机角色；结合真实用户素材安排适合场景的人设并保持全片一致。", "【角色配置状态】");
        }
        // The hint is computed from the dialect text; when it is empty the block falls back to
        // asking for dialect words without examples.
        var dialectHint = NativePromptRules.DialectWordHint(dialectContent);
        // Needs a non-Mandarin, non-random dialect with non-empty config text; a selected dialect
        // whose description is blank gets no dialect block.
        if (dialectActual != "普通话" && dialectContent.Length > 0 && !NativePromptRules.IsRandomDialect(dialectActual))
        {
            AddOrderedBlocks(
                lines,
                (dialectActual + "\n" + dialectContent + "\n"
                 + "口播台词必须真的用" + dialectActual + "写：用词、语序、语气词都按" + dialectActual + "来，让人一眼看出是" + dialectActual + "，不是普通话换了个腔调。"
                 + (dialectHint.Length > 0
                     ? "每段口播至少自然带进 2 个" + dialectActual + "特色词（可用：" + dialectHint + "），不要生硬堆砌。"
                     : "每段口播都要有" + dialectActual + "的特色用词。")
                 + "只有产品名、成分、规格数字保持原样不被方言改写；合规表述仍按原来的相对说法，不因为是方言就夸大或承诺效果——「合规」不等于「退回普通话」。"),
                "【方言要求（口播必须用该方言，不是普通话加腔调）】");
        }
        // Mirrors the role handling: a random dialect that resolved to something other than
        // Mandarin is named, otherwise the model is told Mandarin is used.
        if (dialectRandom && dialectActual != "普通话")
        {
            AddOrderedBlocks(lines, "随机方言本次选定为：" + dialectActual + "。必须贯穿完整口播脚本及每个豆包分段。", "【随机方言（本次实际选定）】");
        }
        else if (dialectRandom)
        {
            AddOrderedBlocks(lines, "方言池为空，本次使用普通话。", "【方言配置状态】");
        }
        // Adds the fixed 0–4, 4–5, 5–8 and 8–10 second breakdown, which matches the 10 seconds
        // forced at 587.
        if (formulaLabelEarly == "10秒强广告专用")
        {
            AddOrderedBlocks(
                lines,
                "本次选择10秒强广告专用：总时长强制10秒，0-4秒真实痛点、4-5秒转场铺垫、约5秒产品登场、5-8秒展示可验证使用变化、8-10秒合规行动引导；全程陈述短句，不使用虚假效果或极限宣称。公式正文仍须完整执行。",
                "【10秒强广告时长与节奏联动】");
        }
        // 人工素材在前、通用要求在后（用户指定优先级）
        var materialParts = new List<string>();
        // Manual material is shown first with top priority. Without it, a research-style checklist
        // replaces it, and either way the shared closing sentence is appended.
        if (manualPain.Length > 0)
        {
            materialParts.Add("【用户手动素材（最高优先级 · 必须全部落地）】\n" + manualPain
                + "\n上面每一条卖点 / 痛点都要在成片里出现，并且落到具体台词上，不只是当成背景资料。素材不足 3 个卖点或 3 个痛点时，按【产品价值与成交闭环】的七问自行补齐"
                + "，⛔ 不许只用素材里那一两条就交差。");
        }
        else
        {
            materialParts.Add("【本产品功课（先做完再写脚本，过程不许输出给用户）】\n本次没有人工作者素材，就从产品名本身把功课做足：品类 → 核心成分 / 配方 / 工艺 → 作用原理 → 解决什么具体问题 → 适用人群（含不适用）→ 使用前后对比 → 与同类的差异 → 价格与优惠锚点。"
                + "\n然后按【产品价值与成交闭环】的卖点矩阵写够 3 个卖点 + 3 个痛点，⛔ 不许只写「用起来很舒服」「效果挺好」这种没有依据的空话。"
                + "\n不得编造未提供的成分、认证、数据、功效、容量、留香时长或适用材质；信息不足时使用保守、相对、可验证的表达。");
        }
        materialParts.Add("只选与当前产品和场景真实相关的内容；提问式开头必须至少两人，单人科普不得自问自答。");
        // Both parts are joined with newlines into one block under a single heading.
        AddOrderedBlocks(lines, string.Join("\n", materialParts), "【目标用户卖点 / 痛点 / 购买动机素材】");
        // Knowledge text comes after the materials so user-supplied facts are read first; nothing
        // is added when loading was off or returned empty.
        if (knowledge.Length > 0)
        {
            AddOrderedBlocks(lines, knowledge, "【抖音爆款编导知识库参考（钩子/心理学/结构，融入脚本，不照搬）】");
        }
        // Multi-script requests add the =====SCRIPT_N===== delimiter rule; a count of 1 adds
        // nothing.
        if (count > 1)
        {
            lines.AddRange(new[]
            {
                ("【生成条数】本次请一次性生成 " + count + " 条不同风格的脚本方案。"),
                ("每条脚本之间用分隔符 =====SCRIPT_N===== 包裹（N 为第几条，从 1 开始，到 " + count + " 结束）。"),
            });
        }

        // The output format is built from the final seconds, so the forced-ad lock, segment count
        // and remainder all reach the template.
        AppendOutputFormat(lines, seconds, segSeconds, segmentCount, lastSegmentSeconds, count, dialectActual);

        // Remote voiceover and post-check rules are placed after the output format and before the
        // date footer.
        AddRemote(lines, config, "pg_voiceover_rules");
        AddRemote(lines, config, "pg_postcheck_rules");
        lines.AddRange(new[]
        {
            string.Empty,
            ("当前日期：" + season.today + "；当前月份：" + season.month + " 月；当前季节：" + season.season + "。"),
            ("季节场景角度：" + (season.angles.Count == 0 ? "按产品自身逻辑推导" : string.Join("；", season.angles))),
            ("直接输出脚本内容，语言用中文，不要寒暄、不要解释。"),
        });

        // Lines are joined with "\n", and every block added through AddOrderedBlocks is preceded
        // by an empty string, which gives one blank line between blocks.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// 把「本次到底生效了哪些选项」单独列成一段，钉死在规则区最前面。
    /// 必须点名：这里没补的话画面提示词模型照样拿不到方言/角色/液体的实参。
    /// </summary>
    private static string ActiveOptionsSummary(
        string product, string platform, string ratio, int seconds, int count,
        bool segmentsEnabled, int segmentCount,
        string formulaLabel, bool formulaActive,
        string dialect,
        string liquidLabel,
        string role,
        string manualPain, bool kbEnabled, int kbChars,
        bool homeCleaningFramework = false)
    {
        // The formula line changes both its wording and a later line, because with no formula the
        // model is told to follow the default rules instead.
        var formulaLine = formulaActive
            ? "· 爆款公式：" + formulaLabel + "（已指定；结构骨架与入口必须按它，正文见紧随其后的【爆款公式】段）"
            : "· 爆款公式：（不指定公式 · 自由生成）→ 本次按设计不注入公式段，按通用结构写";
        var dialectLine = dialect == "普通话"
            ? "· 方言：普通话"
            : "· 方言：" + dialect + "（口播必须用，不是普通话加腔调）";
        var liquidLine = liquidLabel == "不指定"
            ? "· 液体倒出方式：不指定"
            : "· 液体倒出方式：" + liquidLabel + "（画面里必须有这个动作）";
        // Reports the material's character length, not its item count; for example 120 characters
        // of pasted notes appear as "已提供 120 字".
        var painLine = manualPain.Length > 0
            ? "· 卖点 / 痛点素材：已提供 " + manualPain.Length + " 字（最高优先级，逐条落到台词）"
            : "· 卖点 / 痛点素材：留空（按【产品价值与成交闭环】七问自行推导）";
        // Knowledge on with 0 loaded characters still shows "开" followed by the not-loaded note.
        var kbLine = "· 知识库：" + (kbEnabled ? "开" : "关")
            + (kbChars > 0
                ? "（本次载入 " + kbChars + " 字；仅作参考，不覆盖上面任何已指定项）"
                : "（本次未载入内容）");
        // The lines are joined with "\n" into one block that AddOrderedBlocks places under the
        // 【本次生效选项】 heading.
        return string.Join("\n", new[]
        {
            "下面是本次表单里实际生效的选项（「随机」档已替换成程序本次选定的具体值）。"
            + "逐项核对：完整口播脚本和每一段豆包提示词里都要找得到它们；"
            + "⛔ 不许用「通用写法」替换任何一项，也不许因为后面的规则多就把它当背景资料。",
            "· 产品：" + product,
            "· 平台：" + platform + "｜视频比例：" + ratio
                + "｜时长：" + seconds + " 秒｜条数：" + count
                + "｜豆包分段：" + (segmentsEnabled ? "开（" + segmentCount + " 段）" : "关"),
            homeCleaningFramework
                ? "· 口播框架：家清九段口播（新框架，最高优先级）——本片按【口播框架】段的九段结构、12~18字单句、合规红线输出；节奏/话剧/产品价值的通用规则按框架内声明让位，⛔ 不许用旧规则覆盖。"
                : "· 口播框架：走现有规则（默认）——按下方节奏/话剧/产品价值各节执行。",
            formulaLine,
            formulaActive
                ? "· 公式与各规则的关系：【爆款公式】定结构骨架与入口；后面的节奏段只管「说多少、切多密」，话剧段只管「是不是戏」，产品价值段只管「说什么」，三者与公式并行执行。⛔ 任何一节都不许以自己为准改写、压缩或跳过公式骨架。"
                : "· 本次未指定公式：按【默认规则】与平台结构自由组织，仍须完整满足下面各节的节奏、话剧与产品价值要求。",
            dialectLine,
            "· 角色方向：" + role,
            liquidLine,
            painLine,
            kbLine,
        });
    }

    /// <summary>
    /// A non-empty form value wins; otherwise the config's default formula label is used.
    /// RecordedSeconds, ExpectedShape and BuildPrompt all read the label through here, so all three
    /// apply the forced-ad lock the same way.
    /// </summary>
    private static string SelectedFormula(IReadOnlyDictionary<string, string> fields, BusinessConfiguration config)
    {
        var formulaKey = NativePromptRules.Field(fields, "formula", "formula_label", "公式", "爆款公式");
        return formulaKey.Length > 0 ? formulaKey : config.OptionDefault("formulas");
    }

    /// <summary>
    /// Returns the counts GenerateAsync checks the reply against: segments as ceil(seconds/10) with
    /// a minimum of 1, or 0 when segmentation is off, and scripts in 1–10.
    /// </summary>
    private static (int Segments, int Scripts) ExpectedShape(IReadOnlyDictionary<string, string> fields, BusinessConfiguration config)
    {
        var platform = NativePromptRules.Field(fields, "platform", "平台");
        var seconds = SelectedFormula(fields, config) == "10秒强广告专用"
            ? 10
            : NativePromptRules.Integer(NativePromptRules.Field(fields, "duration", "duration_raw", "时长", "总时长"), 20, 1, 3600);
        var scripts = NativePromptRules.Integer(NativePromptRules.Field(fields, "count", "count_raw", "条数"), 1, 1, 10);
        // Repeats BuildPrompt's flag rule: default on, and forced on for the segmented-video
        // platform label.
        var segmentsEnabled = NativePromptRules.Flag(
            NativePromptRules.Field(fields, "seg_on", "segments", "分段", "豆包分段"), true)
            || platform.Equals("豆包视频", StringComparison.Ordinal);
        // 与 BuildPrompt 保持一致：分段开启一律按 10 秒切
        return (segmentsEnabled ? Math.Max(1, (seconds + 9) / 10) : 0, scripts);
    }

    private static void AppendOutputFormat(List<string> lines, int seconds, int segSeconds, int segmentCount, int lastSegmentSeconds, int count, string dialect = "")
    {
        // Only a concrete non-Mandarin dialect changes the template wording; empty, Mandarin and
        // random labels leave it plain.
        var dialectIsActive = !string.IsNullOrWhiteSpace(dialect) && dialect != "普通话" && !NativePromptRules.IsRandomDialect(dialect);
        // Segmentation off passes 0, but 10 is still used so the per-segment character band in the
        // line template has numbers.
        var segLen = segSeconds > 0 ? segSeconds : 10;
        // For 10 s: floor(45) = 45 and ceil(55) = 55, giving a band of 45~55 characters per
        // segment.
        var segLow = (int)Math.Floor(segLen * 4.5);
        var segHigh = (int)Math.Ceiling(segLen * 5.5);
        var takesFormat = $"本段 {segLen} 秒 → 口播 {segLow}~{segHigh} 字（含标点，按 5 字/秒 折算，不足 {segLow} 字即废稿）；"
            + $"拆成 5 句短句、一句对应一个切点、一句 9~11 字用句号断开（5 句加起来正好 {segLow}~{segHigh} 字，⛔ 整段超过 {segHigh} 字就是念不完）；"
            + "这几句要在两个角色之间来回分，⛔ 不许一个人连说三句以上；对话也要把话说满，但每句只装一个具体信息（价格/次数/材质/时间/结果），不许多塞；"
            + "每句后面都要跟「怎么说」（语速/音量/气口/重音/尾音）与「潜台词」；一句一个信息点，切点换一次信息就换一条；不夸张、不承诺绝对效果";
        // With a dialect, the dialect demand is placed inside the quoted line text itself, so it
        // travels with every line the model copies.
        var takeFormat = dialectIsActive ? $"<必须用{dialect}写，用词和语气词都是{dialect}味儿，不是普通话加腔调；{takesFormat}>" : $"<{takesFormat}>";
        // 角色归 ｜ 前，「对谁说」+「做什么」+ 脸上反应，三项缺一条台词就不立——否则无法审查。
        // 「谁对谁说」不能只写说的那个人：两个角色会被写成一个人念两句（真机回归）
        var takeHead = $"台词1｜角色A（对角色B、手上正在做什么、脸上什么反应）：\"{takeFormat}\"｜怎么说：语速…／音量…／气口…／重音…／尾音…｜潜台词：…｜功能：卖点";

        lines.Add("【输出格式】");
        // Line count is max(2, round(seconds/2)) using .NET's default banker's rounding: 25 s
        // gives 12.5, rounded to 12 lines. The band is (int)(s×4.5) to (int)(s×5.5), so 25 s gives
        // 112~137 around 125.
        lines.Add("1) 先给「完整口播脚本」：按时间轴分段，**每 2 秒左右一行、一行一句**，每行固定写成：`时间｜角色（对谁说话、此刻手上在做什么、脸上什么反应）：\"台词\"｜怎么说：语速+音量+气口+重音+尾音｜潜台词：没说出口的那半句｜功能：卖点`。`功能` 一栏只能填这六个词之一：**痛点 / 卖点 / 证据 / 优惠 / 逼单 / 反应**；本片的功能词数量必须严格满足：" + FunctionQuota(seconds) + "（共 " + Math.Max(2, (int)Math.Round(seconds / 2.0)) + " 行，正好分完，⛔ 不许被剧情挪用）。其中「卖点」句必须说出**具体成分 / 结构 / 工艺**（如蛋白酶、氨基酸表活、双泵头、高支纯棉），「证据」句必须说出一个**看得见的变化或对比**（同一处细节的前后差别），「优惠」句必须给活动（没给具体数字就写「今天活动价」），「逼单」句必须给一个**现在就买的理由**（限时 / 限量 / 算账 / 换季才用得上），⛔ 只写「很好用 / 效果不错 / 赶紧买」不算这几项中的任何一项。台词必须是**两个人对着说**（A 说完 B 立刻接，允许用「——」打断、允许反问、允许抢话），⛔ 不许写成一个人对着镜头念旁白；全片必须有且只有一次反转，情绪至少走三级（急 → 顶 → 松）。全片口播总字数 ≈ 总秒数 × 5（" + seconds + " 秒 ≈ " + (seconds * 5) + " 字）：低于 " + (int)(seconds * 4.5) + " 字是没写满，高于 " + (int)(seconds * 5.5) + " 字是念不完，两头都算废稿；行数：**严格 " + Math.Max(2, (int)Math.Round(seconds / 2.0)) + " 行**（" + seconds + " 秒），一行一句，与下面的分段口播一一对应，⛔ 不许少写行数来凑时长。" + (dialectIsActive ? $"全部台词用{dialect}写，不得用普通话代替。" : string.Empty));
        // 字数从行数里推出来：旧版全片下限是 seconds*4，写出 30 字的脚本照样合格，正是「空视频」的开关
        var impactCap = Math.Max(2, (int)Math.Round(seconds / 6.0));
        // The same line-count formula as 1039 and FunctionQuota, so the sentence count here
        // matches the line count above.
        var expectedLines = Math.Max(2, (int)Math.Round(seconds / 2.0));
        // For 20 s: expected 10 lines and impactCap = max(2, round(3.33)) = 3, so plainCount = 7.
        // The floor of 3 keeps short clips from having no plain sentences.
        var plainCount = Math.Max(3, expectedLines - impactCap);
        // Impact sentences are counted at 4 characters and plain ones at 12: for 20 s, 3×4 + 7×12
        // = 96, inside the 90~110 band.
        var impactChars = impactCap * 4;
        var plainChars = plainCount * 12;                                     // 实句装信息
        lines.Add(
            $"【字数硬卡 · 一道算术题，写完自己验算】{seconds} 秒 = **严格 {expectedLines} 句**，一句一行，"
            + $"与下面的分段口播一一对应，⛔ 不许写成 7 句 8 句。这 {expectedLines} 句拆成两类：");
        // The numeric-sentence minimum is round(plainCount/2): 7 plain sentences gives 3.5,
        // banker's rounding gives 4.
        lines.Add(
            $"· 实句 **{plainCount} 句 × 12 字左右**：每句装一个具体信息（多少钱、洗几次、什么材质、多久、什么结果）；"
            + $"其中**至少 {Math.Max(2, (int)Math.Round(plainCount / 2.0))} 句必须带一个具体数字或量词**（洗了三次 / 两件羊毛衫 / 攒了半个月 / 一家三口 / 三双袜子）。"
            + "⛔ 没有数字的句子算空话，不算实句。");
        // Impact sentences are a ceiling, not a quota: "最多 {impactCap}".
        lines.Add(
            $"· 爆发句 **最多 {impactCap} 句 × 3~5 字**（「退钱！」「啊？」「等等——」）：只放在情绪最高点，"
            + "⛔ 不许整片都靠短句撑，那样 20 秒只有 60 字，画面会空。");
        // For 20 s this prints 96 ✓, then 7×9+12 = 75 ✗ and 7×16+12 = 124 ✗, against the 90~110
        // target.
        lines.Add(
            $"· 验算：{plainCount} 句 × 12 字 + {impactCap} 句 × 4 字 ≈ {plainChars + impactChars} 字 ✓；"
            + $"实句只写 9 字 → {plainCount * 9 + impactChars} 字 ✗（没写满）；实句写到 16 字 → {plainCount * 16 + impactChars} 字 ✗（念不完）。"
            + $"目标区间 {(int)(seconds * 4.5)}~{(int)(seconds * 5.5)} 字。");
        lines.Add(
            $"· 写完自己按句数点一遍：句数不对先补句，字数是跟着句数走的。"
            + "⛔ 别指望「说快点也念得完」——配音按秒对齐，多一个字就糊到下一个镜头。");
        // ⛔ 禁止把规则文本写进成品（真机：模型在交付给用户的正文里复述了节奏/写法规则，
        // 规则教学变成了正文）。
        lines.Add("· ⛔ 不要在成品里复述规则、写自检说明、列合规备注或评分表——只输出台词与分段提示词本身。");
        // The fact-number rule text comes from NativePromptRules, which keeps it next to
        // FactFabricationWarnings.
        lines.Add(NativePromptRules.FactNumberRule());

        // Segmentation on with one segment (1–10 s) returns early with a no-marker instruction;
        // segmentation off has a segment count of 0 and falls through to the last line.
        if (segmentCount <= 1 && segSeconds > 0)
        {
            lines.Add("2) 本脚本总时长为 " + seconds + " 秒，每段时长 " + segSeconds + " 秒，共 1 段（不拆分）。直接输出「完整口播脚本」即可，不要使用 @@SEG@@ 分段格式。");
            return;
        }

        if (segmentCount > 1)
        {
            // Example: 25 s gives "共 3 段", the last one 5 s, the others 10 s, total exactly 25 s.
            // At 20 s the remainder is 10, so all segments are stated as exactly 10 s.
            lines.Add("2) 再给「豆包分段提示词」：豆包统一按每 10 秒一段拆分，共 " + segmentCount + " 段，不得多于或少于该数量。" + (lastSegmentSeconds == 10 ? "每段时长严格为10秒。" : "最后一段为剩余 " + lastSegmentSeconds + " 秒，其余各段严格为10秒；总时长必须精确等于" + seconds + "秒。"));
            if (count > 1)
            {
                // With several scripts, segment titles carry the script number too, so "剧本2第3段"
                // stays unique across scripts.
                lines.Add("每套脚本对应一个「剧本N」，段标题必须写成「剧本N第M段（N秒）｜作用：xxx」；每套内部人物、场景、产品包装、道具位置、机位、光线全程一致。");
            }
            else
            {
                lines.Add("段标题必须写成「第M段（N秒）｜作用：xxx」，作用写这一段在片子里干什么（钩子 / 转折 / 用法 / 收尾）。");
            }
            // 每段独立成稿：豆包是一段一段生成的，单独复制某一段时继承不到上一段写下的设定。
            lines.Add("每一段都是独立可复制的完整豆包提示词：段内必须把人物、服装、场景的关键点重新写一遍，禁止只写「沿用第1段设定」「同上」——用户会单独复制某一段去生成，任何一段缺设定都算不合格。");
            lines.Add("七项必须逐项写透，颗粒度一视同仁：不许只把「人物」「场景」写细，把「动作」「镜头」「声音」用一句话糊过去。任何一项读完还拍不出来，就是没写够。");
            lines.Add("禁用空话清单（出现即不合格）：「自然地」「清晰地展示」「流畅地」「专业地」「美观地」「有质感地」「高端大气」「恰到好处」「完美呈现」「自信地/开心地/温柔地」等情绪词与形容词。每一项都要换成看得见、听得见、能量出来的具体内容。唯一例外：口播的「怎么说」栏必须写发声方式（语速/音量/气口/重音/尾音），那属于听得见的具体内容，不算情绪词；但「温柔地说」「生气地说」这种结论式写法仍然一律不许。");
            // The item names and order listed here must match the labelled lines below, which end
            // with ·口播.
            lines.Add("每段必须用 @@SEG@@ 包裹，结构固定为七项，一项一行，缺一项即废稿（人物 / 服装 / 场景 / 动作 / 镜头 / 声音 / 口播）：");
            lines.Add("其中「口播」是唯一允许跨行的一项：一句台词单独一行，行首写「台词N｜」，一行只放一句。角色已经写在「｜」前面，⛔ 不要再写「她说」「妈妈说」这三个字。「对谁」写的是**听话的那个人**，⛔ 不许写成说话的人自己（「老公对老公说」是错的）。");
            lines.Add("@@SEG@@");
            // The first segment sample is titled 10 s even when the whole clip differs;
            // lastSegmentSeconds is stated separately at 1076.
            lines.Add("第1段（10 秒）｜作用：钩子");
            // 末尾「真人实拍 · 手机竖屏手持」只能顶在这行，不许写进七项标签下面，
            // 否则会被整行截进人物 · 服装，各段字段一模一样。
            lines.Add("画面提示词（复制用）｜真人实拍，手机竖屏手持，轻微呼吸感");
            // 顺序固定：口播排最后。
            // 字段名后用半角冒号，读稿按冒号后取字段。
            lines.Add("·人物: <写到能照着复现的程度，而且要写出「好看在哪」的依据：性别 + 年龄 + 气质 + 脸型与下颌线走向 + 左右脸不对称的具体位置 + 眉形 + 眼型(单/双、双眼皮宽度、眼尾走向) + 鼻梁高度与鼻头大小 + 唇形与唇色 + 皮肤质感(冷白/自然白/暖白、通透度、自然高光落在哪、可见的极细毛孔与绒毛) + 发型(长度/分缝/碎发/发丝光泽) + 身形与肩颈线条 + 手部状态。按【本次人物设定（强制）】原样写，不许换人；同框的第二个人按【本次故事核（强制）】里写的关系与年龄出镜，样貌可略写但必须有依据、全片同一人，不许写成没有脸的「另一个人」。本段表情并入此项，必须写成肌肉动作：眉头怎么动、眼皮抬几分、鼻翼有没有张、嘴角哪一侧先起、下唇、喉头动没动，写清「起→峰→余波」三个阶段。禁止「开心地/自信地/温柔地」这类情绪词，也禁止只写「精致五官/气质美女」不给依据>");
            lines.Add("·服装: <按【本次服装设定（强制）】原样写，写到能照做：款式 + 面料(真丝/高支棉/精梳棉/棉麻) + 颜色 + 版型松紧与垂坠感 + 穿着状态(袖子挽到小臂哪一截、领口松开几颗、腰带系得松还是紧、下摆有没有褶) + 配饰。要让人看出生活品味，不是松垮旧衣也不是礼服。必须与第1段同一套，不许中途换装>");
            lines.Add("·场景: <按【本次场景设定（强制）】写全五维：具体地点 + 时间 + 天气 + 室内外 + 光线从哪个方向来、色温多少、明暗比多少 + 前景/中景/背景各摆着什么 + 生活痕迹(水渍/毛絮/没收拾的东西)。同一脚本内始终是这一处，不许换房间、不许换机位方向>");
            lines.Add("·动作: <必须是可执行的动作链，写全七件事：① 起始姿态（人站/坐在哪、重心在哪条腿、两只手此刻各在哪）② 发力方式（哪只手发力、抓/拧/挤/旋开/按压、多大劲、快还是慢）③ 接触点（手或工具落在产品的哪个部位，瓶盖/泵头/瓶身正面标签的哪个位置）④ 身体配合（肩怎么转、腰怎么压、重心怎么移、头低几分）⑤ 停顿与节奏（动作在第几秒起、停几秒、再起）⑥ 结束状态（手最后放在哪、视线落在哪、人有没有出画）⑦ **尺度锚点**（这只瓶在画面里到底多大，必须写一个可对照的参照：瓶高到她小臂一半／瓶顶不到她腰／瓶身和马克杯比是四倍／一只手刚好握住瓶身）。十秒内必须能做完，不许写「自然地展示产品」这类空话，⛔ 不许出现瓶子翻转、倒扣、旋转、抛接>");
            lines.Add("·镜头: <写清六件事：① 景别（大特写/特写/近景/中景/全景）② 机位高度与角度（平视/略俯/略仰、在人的哪一侧）③ 焦段与距离（广角贴近显手大/标准/长焦压缩）④ 运镜方式与幅度（固定三脚架、手持微晃、缓慢推近、跟手横移，幅度用「几厘米」写）⑤ 人物在画面里的位置（左1/3、居中、偏右下）⑥ 焦点落在哪、景深深浅。**并且必须写出本段的切点时间轴**：0.0–2.5s 大特写（手拧开瓶盖）／2.5–5.0s 近景（人看向镜头讲痛点）／5.0–7.5s 特写（液体倒进水里）……每个切点的景别/机位/被摄主体至少变一样，10 秒段不少于 4 个切点，同一机位不许连续超过 3 秒。每段机位必须有变化，不许段段同一个机位>");
            lines.Add("·声音: <写清四层：① 环境音（什么在响、大概多大声、占多少比重）② 动作音（产品被拿起/拧开/挤压/放下的每一下各是什么声音，由什么材质发出，闷还是脆）③ 人声（语气、音量、有没有停顿换气、有没有气声）④ 起落时机（哪个音跟哪个动作对齐、什么时候进、什么时候淡出）。禁止只写「有环境音」「有音效」>");
            // The voiceover label is followed by two sample lines: the full template with the
            // function field, then the reply line for the other role.
            lines.Add("·口播:");
            lines.Add(takeHead);
            lines.Add("台词2｜角色B（对角色A、手上正在做什么、脸上什么反应）：\"…\"｜怎么说：…｜潜台词：…");
            lines.Add("（本段 5 句，两个人来回分，⛔ 不许一个人连说三句以上）");
            lines.Add("@@SEG@@");
            lines.Add("第2段（10 秒）｜作用：…");
            lines.Add("画面提示词（复制用）｜承接上段同一人物、同一服装、同一场景，真人实拍，手机竖屏手持，轻微呼吸感");
            lines.Add("·人物: <把第1段的人物关键点原样重复一遍，一个字都别省；表情按本段内容重写肌肉动作>");
            lines.Add("·服装: <与第1段同一套，款式+面料+颜色+穿着状态照抄>");
            lines.Add("·场景: <把第1段的场景关键点原样重复一遍，仍是同一个地方、同一方向的光>");
            lines.Add("·动作: <按上面六件事写本段动作链，与上段不重复，十秒内能做完>");
            lines.Add("·镜头: <写清景别+机位角度+焦段+运镜+人物位置+焦点，必须与上段不同>");
            lines.Add("·声音: <写清环境音+本段动作音+人声+起落时机>");
            // The second-segment sample also uses the 10-second band and asks the model to
            // recompute at 5 characters per second for a shorter last segment.
            lines.Add($"·口播: <本段 {segLen} 秒 → 台词 {segLow}~{segHigh} 字，按 5 字/秒 写满（本段秒数不是 {segLen} 就按 5 字/秒 重算）；5 句、一句 9~11 字、两个人来回分、每句单独一行写「台词N｜角色（对谁、手上做什么、脸上什么反应）：\"台词\"｜怎么说：…｜潜台词：…｜功能：痛点/卖点/证据/优惠/逼单/反应」；整段合计 {segLow}~{segHigh} 字，多一个都念不完；一句一个信息点，与上一段不重复；本段要推进冲突或情绪，不许原地打转>");
            lines.Add("@@SEG@@");
            // Repeats the exact segment count so the model's count matches ExpectedShape's check.
            lines.Add("……按此写到第 " + segmentCount + " 段为止，严格共 " + segmentCount + " 段，每段都要用 @@SEG@@ 包裹，不得改动标记。");
            return;
        }

        // Reached only when segmentation is off; the model is asked for the timed script alone,
        // with no @@SEG@@ blocks.
        lines.Add("2) 只给「完整口播脚本」：按时间轴分段，每行写成 `时间｜角色（对谁说话、手上做什么、脸上什么反应）：\"台词\"｜怎么说：语速/音量/气口/重音/尾音｜潜台词`；台词是两个人对着说，不是一个人念旁白，口语化、有冲突、有反转。");
    }

    /// <summary>各类功能词的最低条数。禁词清单做不到的「逐句信息量」就在这里用配额兜底：
    /// 只要痛点 / 卖点 / 证据 / 优惠 / 逼单五类都有，剧情写得再好也不会把产品漏掉。</summary>
    private static string FunctionQuota(int seconds)
    {
        // Clips up to 10 s and up to 20 s get fixed strings; only longer clips get the
        // proportional split below.
        if (seconds <= 10)
        {
            // 10 秒太短，优惠与逼单塞进同一句
            return "痛点 2 句 / 卖点 1 句 / 证据 1 句 / 逼单 1 句（优惠并进逼单那句）";
        }
        if (seconds <= 20)
        {
            return "痛点 3 句 / 卖点 3 句 / 证据 1 句 / 优惠 1 句 / 逼单 1 句 / 反应 1 句";
        }
        // Same line-count formula as AppendOutputFormat. Example: 30 s gives 15 lines, so pain =
        // max(3, 45/10 = 4) = 4 and selling = 4.
        var lines = Math.Max(2, (int)Math.Round(seconds / 2.0));
        // 按比例给下限，给反应句与过渡句留口子
        // 产品价值放在第一：没有卖点与痛点，后面再好的剧情也只是自说自话。
        var painC = Math.Max(3, lines * 3 / 10);
        var sellC = Math.Max(3, lines * 3 / 10);
        // Integer division: 15/10 = 1 for proof, offer and close; 60 s gives 30 lines and 3 each.
        var proofC = Math.Max(1, lines / 10);
        var offerC = Math.Max(1, lines / 10);
        var closeC = Math.Max(1, lines / 10);
        // Reaction takes the remainder: for 15 lines, 15 − 4 − 4 − 1 − 1 − 1 = 4; for 30 lines, 30
        // − 9 − 9 − 3×3 = 3. The floor of 1 still applies if the others already fill every line.
        var reactC = Math.Max(1, lines - painC - sellC - proofC - offerC - closeC);
        return $"痛点 {painC} 句 / 卖点 {sellC} 句 / 证据 {proofC} 句 / 优惠 {offerC} 句 / 逼单 {closeC} 句 / 反应 {reactC} 句";
    }
    /// <summary>成交入口由「角色方向」决定：门店与厨房现场写门店动作，其余写线上小黄车。</summary>
    private static string CheckoutEntry(NativePromptRules.RoleDirection? role, string platform)
    {
        // Only a role direction whose scene family is "store" or "kitchen" gets the in-store
        // entry; a null role or any other family gets the online entry with the platform name.
        var mainThread = role != null && role.SceneFamily is "store" or "kitchen";
        if (mainThread)
        {
            // 门店独白 / 厨房现场：没有挂车、小黄车、渠道跳转这些线上入口，写「小黄车 / 拍下」就是假的
            return "【本次成交入口 · 线下门店（硬性）】\n"
                   + $"本片是门店现场（角色：{role!.Label}），顾客就站在货架前，成交入口只能是现场动作：\n"
                   + "- 到货架前拿 / 第几排第几层 / 收银台旁边就有 / 问一句穿马甲的导购 / 今天门店活动价 / 买两件送一件\n"
                   + "⛔ 不许出现：橱窗、小黄车、购物车、点击链接、拍下、下单、加购——这家店没有这些入口，写了就是假的。";
        }
        // The platform string is shown inside the heading text so the model ties the online entry
        // to the chosen platform.
        return "【本次成交入口 · 线上挂车（硬性）】\n"
               + $"本片是线上成交（平台：{platform}），入口只能是观众手指点得到的地方：\n"
               + "- 点下方小黄车 / 左下角购物车 / 进店看今天的活动价 / 拍下备注\n"
               + "⛔ 不许写「到店找店员」「货架第几排」——观众不在店里。";
    }

    /// <summary>
    /// Fills {date}, {year}, {month}, {season} and {angles} in a remote template with ordinal
    /// matching, so only those exact braces are replaced; other placeholders stay as written.
    /// </summary>
    private static string ApplySceneTemplate(
        string template,
        (int year, int month, string today, string season, IReadOnlyList<string> angles) season)
    {
        // Angles become one "  - " bullet per line; an empty list turns {angles} into an empty
        // string.
        return template
            .Replace("{date}", season.today, StringComparison.Ordinal)
            .Replace("{year}", season.year.ToString(), StringComparison.Ordinal)
            .Replace("{month}", season.month.ToString(), StringComparison.Ordinal)
            .Replace("{season}", season.season, StringComparison.Ordinal)
            .Replace("{angles}", string.Join("\n", season.angles.Select(angle => "  - " + angle)), StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads one config prompt by key and adds it without a heading; a missing or blank value adds
    /// nothing.
    /// </summary>
    private static void AddRemote(List<string> lines, BusinessConfiguration config, string key)
    {
        AddOrderedBlocks(lines, config.Prompt(key));
    }

    /// <summary>
    /// Every block goes through here: a blank value adds nothing at all, not even its heading, so
    /// an optional block can be passed in without checking it first.
    /// </summary>
    private static void AddOrderedBlocks(List<string> lines, string? value, string? heading = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        // The leading empty line separates this block from the previous one once the list is
        // joined with "\n".
        lines.Add(string.Empty);
        if (!string.IsNullOrWhiteSpace(heading))
        {
            lines.Add(heading);
        }
        // Only the value is trimmed; the heading is added exactly as given.
        lines.Add(value.Trim());
    }
}
