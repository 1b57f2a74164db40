/*
 * Assembles the Chinese prompt fragments for an image-generation job that redesigns a bottle
 * label. The fragments cover style picks, placement and size constraints from measured geometry,
 * style directives, product-category detection with scene sampling, style-reference rules and the
 * brand slot. The static _styleSalt is shared state: RollStyleSalt must run once per task before
 * PickStyle, so that all slots of one task draw from the same seed. CategoryOf feeds both
 * StaleEvidenceText and SceneMaterial, so their category decisions come from the same keyword
 * pools.
 */
using System;
using System.IO;
using System.Linq;

namespace ObneTec.Client.Services;

public sealed partial class NativeLabelDesign {
    // ---- 风格候选池 ----

    /// <summary>一次生成任务开始时调用一次：把 <see cref="_styleSalt"/> 换成新随机种子。</summary>
    internal static void RollStyleSalt() => _styleSalt = Random.Shared.Next();

    /// <summary>
    /// 风格池按 (种子, 版本, 输出槽位) 确定性取值：
    /// 同一种子下同一版本、同一槽位总是取到同一条风格；换掉 <see cref="_styleSalt"/> 才会整组换一批风格。
    /// </summary>
    private static string PickStyle((string Name, string Line)[] pool, string version, int index) {
        // HashCode.Combine seeds string hashing randomly per process, so the same salt, version
        // and index give the same style only within one running process.
        int seed = HashCode.Combine(_styleSalt, version, index);
        // The uint casts keep the remainder non-negative. For example, seed -7 with a pool of 5
        // becomes 4294967289 % 5 = 4. An empty pool would throw DivideByZeroException.
        var style = pool[(uint)seed % (uint)pool.Length];
        return $"【{style.Name}】{style.Line}";
    }

    /// <summary>
    /// Builds the hard placement block in three cases. With no geometry, the old label's edges are
    /// the only size reference. With NoOldLabel, the bottle's printable front area is the
    /// reference. Otherwise the measured old-label values are used. The outline clause is added
    /// only when Outline is non-empty.
    /// </summary>
    private static string ApplyFit(LabelGeometry? geometry) {
        string boundary = geometry is null
            ? "本单几何测定不可用：贴附区域以第2张瓶底图上旧标签的实际四边边界为唯一真值。⛔ 不许自己估一个尺寸、不许为了保险贴小：新标签四边必须与旧标签四边逐边对齐，尺寸就是旧标签区域的尺寸。"
            : geometry.NoOldLabel
                ? $"第2张瓶底图是**没有旧标签的空瓶**：贴附区域以「瓶身正面可贴区」为唯一真值——形状：{geometry.Shape}{(geometry.Outline.Length > 0 ? $"；轮廓：{geometry.Outline}" : "")}；朝向：{geometry.Orientation}；外接框宽高比（宽:高）≈{geometry.Aspect}；横向约占瓶身正面宽度 {geometry.WidthPercent}；纵向范围 {geometry.HeightPercent}（{geometry.Vertical}）。新标签的外轮廓必须等于这块可贴区的外轮廓（上沿随瓶肩、下沿随瓶底、左右随瓶身收边），并且**四边顶到可贴区边界、四周不留均匀白边**；⛔ 不许缩成小一号的贴纸。"
                : $"第2张瓶底图上旧标签区域实测——形状：{geometry.Shape}{(geometry.Outline.Length > 0 ? $"；轮廓：{geometry.Outline}" : "")}；朝向：{geometry.Orientation}；外接框宽高比（宽:高）≈{geometry.Aspect}；横向约占瓶身正面宽度 {geometry.WidthPercent}；纵向范围 {geometry.HeightPercent}（{geometry.Vertical}）。";
        // box stays empty when geometry is null or LabelBox is empty, because a null geometry
        // makes the lifted comparison on the next lines false.
        string box = "";
        // 贴满档：坐标是「可贴区坐标」——给的是外轮廓、不是缩水后的四边形。
        bool preferExpand = geometry?.NoOldLabel == true;
        if (geometry?.LabelBox.Length > 0) {
            box = $"画面绝对坐标（整幅画面左边界=0%、右边界=100%）：{(preferExpand ? "瓶身可贴区" : "旧标签")}横向占 {geometry.LabelBox}%";
            if (geometry.BottleBox.Length > 0)
                box += $"；瓶身最宽处横向占 {geometry.BottleBox}%";
            box += preferExpand
                ? "。新标签的左右边界必须落在这段区间内"
                : "。新标签的左右边界必须落在这段区间内";
            // The extra edge rule is added only when the bottle width range is known. Fill mode
            // forbids any margin, while old-label mode asks for a 2% to 4% bare-bottle strip on
            // each side.
            if (geometry.BottleBox.Length > 0)
                box += preferExpand
                    ? "，且四边顶到可贴区边界——左右到瓶身两侧转折处、上沿到瓶肩起始、下沿到瓶底圆弧起点；⛔ 不许再额外留「安全边距」或均匀白边"
                    : "，且整体在瓶身轮廓以内——左右两侧各留出瓶身宽度的 2%~4% 作为瓶身本色可见区";
            // This sentence pins every output of the task to the same coordinates, so different
            // volumes or bottle counts must not re-measure.
            box += "。本组数字是本任务**所有成品**共用的唯一坐标：不同容量、不同瓶数、不同张次一律照抄，⛔ 不许各自重新判断或微调，否则整批标签会一张大一张小。";
        }
        // 硬约束块：先给本单实测数值，再接逐条执行的贴附规则。
        return $"""
            【贴附位置与尺寸·按实测真值落位（硬性）】{boundary}{box}{(preferExpand
                ? "新标签必须**贴满这块可贴区**，逐条执行：①四边顶格——新标签左/右/上/下各边必须顶到可贴区对应的边界（每边偏差不超过该边长的 5%），⛔ 不许四周留均匀白边、不许为了保险贴小一号；"
                : "新标签必须**贴在这块旧标签区域上**，逐条执行：①四边对齐——新标签左边界对齐旧标签左边界、右对右、上对上、下对下（每边偏差不超过该边长的 3%）；")}②尺寸＝整体等比缩放到**原标签区域**（先按瓶身可用区域裁切外轮廓——超出肩线转折、瓶底内收、正面棱边、把手孔、泵头/喷头、接缝筋槽的部分裁掉，再内部整体等比缩放）；⛔ 禁止单向拉宽或压扁把字变形；⛔ **标签永远撑不大瓶身**：瓶身的宽窄、胖瘦、肩线与瓶底位置是死的，绝不许为了装下标签把瓶身改宽、改高、改直，更不许填平提手与泵头根部之间的凹陷；⛔ 本节只禁止撑大瓶身，**不授权把整张标签缩小**：放不下时只许按瓶身裁切收边 + 内部重排，尺寸下限见 ⑨；③宽高比不一致时先做**内部重排**——文字整体挪位、换行、按需微缩以塞进可用区域，图案可移位或随裁切轮廓收边；⛔ 但不许漏字、改字、造字，不许把单个字横向拉宽或纵向压扁；⛔ 不许把整张标签缩小来省事（尺寸下限见 ⑨），⛔ 不许裁掉文字主体；④不许歪斜——标签未裁切的上边与下边必须平行于瓶身的水平基准线，左右边必须平行于瓶身垂直中线；禁止倾斜、旋转、镜像、透视歪扭、四角高低不一、上边翘起、下边塌陷；⑤曲面只允许横向收边——圆柱／椭圆瓶身上标签沿柱面横向连续弯曲，未裁切的上边所有点必须落在同一水平高度（同一纬度），下边同理；**被裁切的那一段边界要顺着瓶肩/瓶底/棱边的真实转折走**；严禁越出瓶身正面范围或绕到侧面；⑥形状服从瓶身，不强求与设计稿同形——设计稿的形状意图要保留（四边平直的仍做平直边、异形仍复刻同一条模切线），但**外轮廓必须被瓶身可用区域裁切并顺瓶身转折收边**：该随肩线收的收、该避开把手孔/泵头的避、该贴底边内收的收；⛔ 不许把一个与瓶型冲突的矩形原样硬盖上去——四角顶出瓶身轮廓、直角边压在弧面上、白底矩形铺满瓶身，出现任一即不合格；⛔ 也不许把设计稿简化成椭圆或随便画一个歪边四边形；同批各瓶的裁切结果必须一致；⑦每只瓶子只贴一张——不得重复贴、重叠、错位、只贴一半、出现第二张边缘或残影；多瓶时每只瓶子的标签位置与尺寸必须与第一只**完全一致**（同一水平高度、同一横向边距、同一大小、同一裁切形状），只允许随各自瓶身的透视做同样的变形，不得一只高一只低、一大一小；⑧左右必须对称——标签左边到瓶身左轮廓的间距，与右边到瓶身右轮廓的间距相等（差不超过瓶宽的 2%）；⛔ 标签任何一边穿出瓶身轮廓（压在弧面外、悬空到背景上、盖住瓶肩或瓶底转折）即整张重做；⑨尺寸不许缩水——新标签宽度不得小于旧标签区域的 92%、高度不得小于 90%；「贴小一点更保险」同样算不合格，用户要的是把原标签位覆盖满，不是贴一张小方块；⑩多瓶时逐瓶量：每只瓶子的左留白、右留白、标签宽度必须一致（差不超过 2%），不许一只贴满一只贴小；⑪跨成品尺寸锁——本任务产出的**每一张成品**（不同容量、不同瓶数、不同张次）必须用同一组贴附坐标：标签宽度、高度、上下边界、左右留白完全一致；⛔ 一张贴满一张缩水、一张宽一张窄，即使单张看着没问题，整批也算废稿；本批坐标已经在【贴附位置与尺寸】里给死，不许各自重新判断；生成前逐瓶自检：以瓶身正面中线为轴，标签左右边距是否基本相等？上下边界是否落在旧标签区域内？外轮廓是否贴着瓶身走（没有悬空、没有顶出瓶身、没有压在弧面上的直角边）？标签宽度是否盖住了原标签位（不是缩成一小块）？文字是否一个都没少、没有一个被裁半个？有一项不符即整张重做，禁止交付。
            """;
    }

    /// <summary>按风格名生成【风格方向】段落；风格名为空时按「随机原创」处理，查不到释义时释义为空。</summary>
    static string StyleDirective(string style) {
        // An empty style name is treated as random-original. That style returns only its
        // description, without the enforcement checklist.
        if (style.Length == 0) style = "随机原创";
        // A style name missing from StyleDescriptions yields an empty description, but a named
        // style still gets the full checklist.
        string desc = StyleDescriptions.TryGetValue(style, out string? d) ? d : "";
        if (style == "随机原创")
            return $"【风格方向】{desc}";
        return $"""
            【风格方向·本张最高优先级·与前面任何配色/版式/参考图条款冲突时以本段为准】
            本张标签必须一眼就能认出是「{style}」：
            {desc}
            执行标准（逐条硬性）：
            ① 配色与底色按本段走，不再强制沿用瓶身主色（瓶身色相可以作为配色里的一个颜色出现，但不得因此退回原标签的配色关系）；
            ② 版式与图形语言按本段走；参考标签的分区只作「先讲什么、后讲什么」的顺序参考，⛔ 不照搬它的版式、装饰与背景构图；
            ③ 字体气质按本段走；
            ④ 画面里的所有主体（产品图形、母题元素、人物或对象）都要用本风格的画法重画，⛔ 不许保留真实照片质感再叠一层风格化配色（写实风本身除外）；
            ⑤ 自检：把成稿给一个没看过需求的人看，他能不能说出「这是{style}」？说不出来即为废稿，重画。
            """;
    }

    /// <summary>识别一段文字属于哪个品类；不能确定返回 null。</summary>
    private static CategoryPool? CategoryOf(string text) {
        // Blank or whitespace text never matches any category.
        if (string.IsNullOrWhiteSpace(text)) return null;
        CategoryPool? best = null;
        int bestHit = 0;
        foreach (var c in CategoryPools) {
            // Counts how many of a pool's keywords occur as ordinal substrings. The strict
            // greater-than means ties keep the earlier pool: if pool A and pool B both score 2, A
            // wins.
            int hit = c.Keywords.Count(k => text.Contains(k, StringComparison.Ordinal));
            if (hit > bestHit) { best = c; bestHit = hit; }
        }
        // Pools with zero hits are never chosen, so the generic-cleaning keywords are checked only
        // when no pool matched at all.
        if (best is not null) return best;
        // 品名里虽没识别出品类关键词，但如果它明摆着是日常清洁的对象，就归到默认品类。
        if (GenericCleanKeywords.Any(k => text.Contains(k, StringComparison.Ordinal)))
            return DefaultCategory;
        return null;
    }

    /// <summary>
    /// 「品类参考：」「场景参考：」整行是标签**旧的**品类描述，只属于旧标签这一侧；
    /// 旧标签是上一款产品时把这两行去掉，免得模型被拖回上一款产品的用途。
    /// </summary>
    private static string DropStaleCategoryLines(string text) =>
        string.Join("\n", text.Split('\n')
            .Where(line => !line.TrimStart().StartsWith("品类参考：", StringComparison.Ordinal)
                        && !line.TrimStart().StartsWith("场景参考：", StringComparison.Ordinal)));

    /// <summary>旧标签品类＝本次品名所指的品类、或任一侧识别不出 → 原样保留；否则去掉旧品类行并追加用途裁定。</summary>
    private static string StaleEvidenceText(Inputs input, Material material) {
        // Uses the entered product name first, then the product name read from the old label.
        CategoryPool? productCategory = CategoryOf(input.Product) ?? CategoryOf(material.Product);
        CategoryPool? materialCategory = CategoryOf(material.Text);
        // The old text is left unchanged when either side is unknown or both resolve to the same
        // category name.
        if (productCategory is null || materialCategory is null
            || string.Equals(productCategory.Name, materialCategory.Name, StringComparison.Ordinal))
            return material.Text;
        // Otherwise the old category and scene lines are removed, and a verdict is appended
        // telling the model to reuse only layout, colour and finish from the old label.
        return DropStaleCategoryLines(material.Text)
            + $"\n【旧标签用途裁定】以上文字来自旧标签，旧标签是**上一款产品**（品类接近「{materialCategory.Name}」）；本次品名是「{input.Product}」（品类「{productCategory.Name}」）。旧标签的品名、用途、使用场景、人群一律不适用，只能取它的版式分区、配色与工艺；文案、卖点、画面题材必须回到本次品名所指的用途。";
    }

    /// <summary>
    /// 场景参考的品类判定：本次品名 → 旧标签品名 → 旧标签文字与文件名，逐级降级；
    /// 都识别不出时用默认品类。同批所有版本用**同一品类**。
    /// </summary>
    private static string SceneCategoryName(string product, string materialProduct, string materialText, string oldPath) =>
        (CategoryOf(product) ?? CategoryOf(materialProduct) ?? CategoryOf(materialText + " " + Path.GetFileName(oldPath)))?.Name
        ?? DefaultCategory.Name;

    /// <summary>
    /// 按场景品类生成画面素材段：v3/v4 只锚品类、不指定人物与场景；其余档按品类抽样人物与场景，
    /// 再接上本档的用法说明。
    /// </summary>
    private static string SceneMaterial(Inputs input, Material material, string version, int index) {
        // Unlike StaleEvidenceText, the evidence here includes the old file's name. Because of
        // that, removedStaleCategory below can be true even when StaleEvidenceText kept the text
        // unchanged.
        string evidenceText = material.Text + " " + Path.GetFileName(input.OldPath);
        CategoryPool? productCategory = CategoryOf(input.Product) ?? CategoryOf(material.Product);
        CategoryPool? materialCategory = CategoryOf(evidenceText);
        string categoryName = SceneCategoryName(input.Product, material.Product, material.Text, input.OldPath);
        // If the resolved name matches no pool, the default category is used, so category is never
        // null.
        CategoryPool category = CategoryPools.FirstOrDefault(pool => pool.Name == categoryName) ?? DefaultCategory;
        bool removedStaleCategory = productCategory is not null && materialCategory is not null
            && !string.Equals(productCategory.Name, materialCategory.Name, StringComparison.Ordinal);

        // ---- v3/v4：自由命题档 ----
        // 不再抽「人物/场景素材」：它会把画面钉在「某个人在某个地方」上。自由档只锚品类本身，
        // 品类之内的命题交给【设计方向·本张专属】与模型自己；其余档仍按品类抽样人物与场景。
        if (version is "v3" or "v4") {
            // Free versions name only the category and crowd, with no person, scene or props. The
            // two notes are added only when a stale category was detected or when no category was
            // found on either side.
            return $"【品类锚点·本张自由命题】品类「{category.Name}」，人群「{category.Crowd}」。"
                 + $"本档**不指定人物、不指定场景、不指定道具**——画面题材由【设计方向·本张专属】与本品类真实用途共同决定，每一批都换，不许退回「某个人在某个地方做某件事」的固定模板。画面必须让人一眼看出是本品类产品在解决本品类的真实问题（品类锁优先于一切创意）。"
                 + (removedStaleCategory ? "（旧瓶/原标签上的品类词属于**上一款产品**，不是本次画面的题材依据。）" : "")
                 + ((productCategory ?? materialCategory) is null ? "（品名与图片都没给出明确品类：先按真实品名判断使用对象与使用场景。）" : "")
                 + (version == "v3" ? "本档是自由创作档：题材可以是一瞬间、一个局部、一种质感、一个概念，只要与方向说得通。" : "本档是突破档：允许概念化／抽象／跨题材隐喻，且必须比本批其它三张更大胆、完成度更高。");
        }

        // These are the category's defaults, which the focus tables below may override.
        string[] persons = category.Persons;
        string[] scenes = category.Scenes;
        string? crowd = category.Crowd;
        // Fabric categories are matched by prefix. The first focus entry whose key appears in the
        // product name wins, and the entered product name is preferred unless it is empty.
        if (category.Name.StartsWith("织物",StringComparison.Ordinal)) {
          string lookupName = input.Product.Length>0? input.Product: material.Product;
          foreach (var focus in FabricFocus) {
              if (focus.Keys.Any(keyword => lookupName.Contains(keyword, StringComparison.Ordinal))) {
                  persons = focus.Persons;
                  scenes = focus.Scenes;
                  break;
              }
          }
        }
      else if (category.Name == "硬质表面清洁") {
          string lookupName = input.Product.Length>0? input.Product: material.Product;
          foreach (var focus in ScrubFocus) {
              if (focus.Keys.Any(keyword => lookupName.Contains(keyword, StringComparison.Ordinal))) {
                  persons = focus.Persons;
                  scenes = focus.Scenes;
                  // Only the hard-surface focus entries replace the crowd. A fabric focus keeps
                  // the category's crowd.
                  crowd = focus.Crowd;
                  break;
              }
          }
      }
      // Uses Random.Shared rather than the style salt, so person and scene change on every call
      // even within one task. An empty array would throw.
      string person = persons[Random.Shared.Next(persons.Length)];
      string scene = scenes[Random.Shared.Next(scenes.Length)];

        // The closing instruction depends on the version: v1 keeps the original layout with fresh
        // imagery, v2 redraws everything toward a water and cleanliness mood, and every other
        // version treats the material only as optional inspiration.
        return $"【品类人物场景素材·本张独立抽样】品类「{category.Name}」，人群「{crowd}」。"
            + $"人物：{person}；场景：{scene}。"
            + (removedStaleCategory ? "（旧瓶/原标签上的品类词属于**上一款产品**，例如瓶身上写着厨房、油污、灶台一类——那是旧标签的内容，不是本次品名所指的用途，绝不能拿它当本次画面的题材依据。）" : "")
            + ((productCategory ?? materialCategory) is null ? "（品名与图片都没给出明确品类：先按真实品名判断洗护对象与使用场景，判断不了就少画人物动作。）" : "")
            + "不照搬原人物姿势/构图。"
            + (category.Name.StartsWith("织物",StringComparison.Ordinal) || category.Name== "衣物洗护"
                ? "织物洗护类的画面里不得出现拖把、马桶、厨房台面、灶台、抹布这些硬表面清洁道具，也不得画成重油污擦拭；人物须与洗护对象一致。"
                : "画面内容必须属于本类别真实用法，不得混入其它品类的使用场景；人物须与使用对象一致。")
            + (version switch {
                "v1" => "①本张=承袭原调（按原排版）：把上面抽到的人物/场景做成素材，放回原标签原来的位置与尺寸，构图/机位/人物/道具/光线全部换新，不得出现原标签照片的构图或局部；香型定位、主色系、工艺路线一律照原标签，只提升印刷精致度。",
                "v2" => "②本张=清冽水感：上面抽到的人物/场景可用，但**画面必须整张重做**并往「水与洁净」这一气质上走（换构图、换光线、换画法），版式框架由本张自己重排；严禁沿用①的画面内容与素材。",
                _ => "以上素材是可选灵感而非强制路线，但不得与本批其它候选共用同一主素材。",
            });
    }

    /// <summary>版型档在生成记录里展示的版本名（v1→「承袭原调」、v2→「清冽水感」）。</summary>
    private static string VersionName(string version) => version switch {
        "v1" => "承袭原调",
        "v2" => "清冽水感",
        "v3" => "创新·自由",
        "v4" => "创新·突破",
        "v5" => "浅净纸感·实物高级",
        "v6" => "高饱和童趣·卡通角色",
        "v7" => "粉彩插画·柔和治愈",
        "v8" => "放射圈注·真人亲和",
        "v9" => "深压撞色·潮玩萌趣",
        "v10" => "渐变实物·专业可信",
        _ => "自定义相似度",
    };

    /// <summary>
    /// 「风格参考图」操作规程（进下游每条 prompt）：风格参考图只供**版式骨架 / 元素组织 / 色彩搭配 / 风格语言**四样；
    /// ⛔ 严禁取用参考图里的产品实物与包装形态、品牌名与logo、任何文字、摄影背景与人物姿势，
    /// 也不许把参考图的画面裁一块贴进新标签。配色基准按本单是否提供贴瓶图分两档。
    /// </summary>
    internal static string StyleReferenceContract(int count, bool hasBottle) {
        // With a bottle photo, colours must stay within that photo's palette. Without one, the
        // reference images' palette becomes the colour basis.
        string basis = hasBottle
            ? "本单同时提供了贴瓶图：配色基准仍以贴瓶图为唯一取色来源，风格参考图只在贴瓶图色系内决定「哪一色做大面主色、辅助色与点缀色如何配比」，不得引入贴瓶图之外的色相。"
            : "本单没有贴瓶图：配色基准改为风格参考图的色彩搭配——取它的色相与配比关系，主色定大面、辅助色做过渡、点缀色做强调；第1张老标签的主色只做呼应，不得压过参考图配色。";
        // count is inserted only as the number of uploaded reference images, and the text places
        // them after the first old-label or bottle image and before the brand logo.
        return $"""
            【风格参考图契约·最高优先级】用户另外上传了 {count} 张风格参考图（第1张老标签/贴瓶图之后、品牌logo之前的那几张）。它们的用途是「照它的设计语言另做一套新的」，不是「把它里面的东西拿来用」：
            ①只许取四样：版式骨架（分区数量与比例、元素排布节奏、留白与视觉重心）、元素组织方式（图形与文字如何咬合、装饰件的疏密与位置关系）、色彩搭配（主色/辅助色/点缀色的取色与配比、冷暖关系）、风格语言（画法、材质质感、字体气质）。
            ②严禁取用：参考图里的产品实物与包装形态（瓶/罐/袋/盒/管及其任何局部、瓶盖泵头提手）、品牌名与logo、任何文字（品名/卖点/容量/产地/认证/英文副标）、摄影背景与人物姿势，以及把它的画面裁一块贴进新标签。参考图里那件产品不是本产品——出现它的实物、包装或文字即判不合格，必须重画。
            ③配色基准：{basis}
            ④版式归属：①的版式照第1张老标签（框架不动，参考图只改分区内部的内容与配色）；②③④三档的版式自定——②重排框架、③④自由发挥——风格参考图的骨架可被这三档直接采用；②框架重塑档：版式框架由②自己重排，参考图的分区比例、留白与视觉重心、装饰件与图文的咬合关系可直接采用（画法与素材由②自定、不必再随机风格池；色相仍须落在参考图的配色关系内，深浅/明暗/饱和度可调）；④原标签创新档整张设计语言破格，版式骨架可直接取自风格参考图，老标签只提供标签外轮廓与尺寸比例。
            ⑤本段与【设计总纲】里「风格图只提供气质与工艺」、与配色基准行里「风格参考图不提供配色基准」、与「配色跟随【实际颜色锚点】」冲突时，一律以本段为准。
            ⑥落地自检：成稿与风格参考图并排，版式节奏与画法气质应能看出同源；同时找不到参考图里任何一件实物、任何一段文字被搬过来——两条缺一即判不合格。
            """;
    }

    // ---- 品牌位槽位 ----
    // 有品牌才给槽位内容；没有品牌时这一块改成纯装饰元素或直接取消，避免画出一块没有图片也没有字的空白底框。

    /// <summary>
    /// 风格模板里「右上角品牌位」那一项的注入文本。`position` 由调用方传入该模板自己的表述，
    /// 只替换头部，规则本体统一在这里给出。
    /// </summary>
    private static string BrandSlot(bool hasBrand, string position) {
        // Without a brand, the slot becomes a decorative element or is dropped, because an empty
        // badge would be rendered as a blank box.
        if (!hasBrand)
            return position + "**不设品牌位**：⛔ 不要画任何徽标/椭圆牌/空胶囊/空色块，这一块改成与本档风格、本档配色一致的纯装饰小元素（星芒／小气泡／羽毛／花枝／缎带之类，按本品类取），或者直接取消这一块、让下方内容整体上移；画面里只要出现一块没有文字、没有图形的空白牌位，即判不合格、必须重画。\n";
        // The caller's position wording is kept as the prefix, and each result ends with a newline
        // so it can be joined straight into a template.
        return position + "放品牌标识：有品牌 logo 原图就原样嵌入（不改色、不改形、不加底），只有品牌名就印「【品牌名】」纯文字；除这里外画面别处不再出现品牌图形。\n";
    }
}
