/*
 * Defines the private data records of the label design service and builds the label-geometry part
 * of an image-generation prompt. LabelGeometry.Prompt takes measured fields (shape, outline,
 * orientation, aspect, width and height share) and writes them into fixed Chinese instruction
 * text. When NoOldLabel is set, it returns one self-contained block about the empty bottle's
 * labelable area. Otherwise it joins three strings: a header with the measured values, a shape
 * clause chosen by IsShaped, and numbered orientation and ratio rules. The other records only
 * carry data here.
 */
namespace ObneTec.Client.Services;

public sealed partial class NativeLabelDesign
{
    /// <summary>
    /// 几何缓存记录：贴附区几何字段（形状、宽高比、宽/高占比、位置、朝向、轮廓、像素栅格）加保存时间。
    /// </summary>
    private sealed record GeometryCacheDto(
        string Shape, string Aspect, string Width, string Height,
        string Vertical, string Orientation, string Outline,
        string LabelBox, string BottleBox, bool NoOldLabel, bool Unreliable, string SavedAt);

    private sealed record CategoryPool(string Name, string[] Keywords, string Crowd, string[] Persons, string[] Scenes);

    private sealed record DesignDirection(string Name, string Visual, string Layout, string Color, string Type);

    /// <summary>A logo's place in an image, as fractions of its width and height.</summary>
    private sealed record LogoRegion(double X, double Y, double W, double H);

    /// <summary>Resampling taps of one output pixel: the first input index and the normalised weights.</summary>
    private sealed record Weights(int Start, float[] Values);

    /// <summary>
    /// 把贴附区真值变成生图提示词里说服力足够的一段。
    /// 量测数值全部标注为「硬真值」，且显式写明「外轮廓严禁简化成矩形、必须与参考图同形」。
    /// </summary>
    private sealed partial record LabelGeometry
    {
        /// <summary>贴附区真值 → 生图提示词片段。两路生图（绘画工具 / 内置生图）共用同一份句式，
        /// 保证形状指令强度一致；只有「必须是哪一张出图」的产物语境由调用方各自补充。</summary>
        /// <remarks>
        /// 异形标签要求逐边复刻参考图的轮廓（上/左/右/下边、凸起、圆徽），禁止臆造波浪、花边、盾牌等装饰外形，
        /// 描述里没提到的凸起、缺口一律不加。
        /// </remarks>
        internal string Prompt()
        {
            // The empty-bottle case returns early, so the Unreliable caveat and the IsShaped
            // clause never reach this text. It carries its own rules ① to ⑤, including the ±8%
            // aspect tolerance.
            if (NoOldLabel)
            {
                // Outline is spliced in only when it is non-empty, so an empty outline leaves no
                // bare "轮廓：" label. The header below follows the same rule.
                return
                    // 空瓶分支：第一句就声明贴附区只有唯一真值。
                    "【贴附区域真值·空瓶无旧标签（硬性，先定形状再谈创意）】第2张瓶底图是**没有旧标签的空瓶**，所以本次贴附区域只有唯一真值："
                    + "**瓶身正面那块可以贴标的区域**（下称可贴区，即用户红框圈出的位置）。"
                    + "实测结果——可贴区形状：" + Shape
                    + (Outline.Length > 0 ? "；轮廓：" + Outline : "")
                    + "；朝向：" + Orientation
                    + "；外接框宽高比（宽:高）≈" + Aspect
                    + "；横向约占瓶身正面宽度 " + WidthPercent
                    + "；纵向范围 " + HeightPercent + "（" + Vertical + "）。"
                    + "这是物理边界，不是风格建议：\n"
                    + "① **新标签的外轮廓必须等于可贴区的外轮廓**：上沿随瓶肩的弧度走、下沿随瓶底弧度走、左右两边随瓶身侧面收边（瓶身收腰就跟着收、瓶身外扩就跟着扩）。⛔ 不许把可贴区简化成矩形、圆角矩形、椭圆、胶囊、盾牌、花边牌匾；⛔ 不许把瓶肩/瓶底的弧边拉直；⛔ 不许为了排版把内收的边做成垂直。\n"
                    + "② **必须满贴**：标签四边必须顶到可贴区的边界，**四周不许留均匀的背景白边或「安全边距」**；⛔ 不许为了保险缩成小一号的贴纸（四边各缩一点是最常见的废稿方式）；⛔ 也不许越过边界压到瓶肩、瓶底转折或瓶身侧面以外。\n"
                    + "③ 朝向必须是【" + Orientation + "】；外接框宽高比必须落在上述值 ±8% 内。\n"
                    + "④ 所有文字与图形完整落在轮廓内；贴着弧边的文字要顺着弧收进去，不得出血、不得为了塞字把弧撑成直角。\n"
                    + "⑤ 自检：把成品标签的外轮廓单独抠出来，叠在瓶身上，它的每一条边都应该贴着瓶身转折处，四条边与可贴区边界之间的间隙肉眼不可见（不是均匀的一圈白边）。";
            }
            // The header ends with a colon. When Unreliable is true, a bracketed caveat follows
            // it, telling the model to trust the first reference image over these numbers.
            // Otherwise nothing is added and the shape clause follows directly.
            string s =
                // 第一句就声明这是硬度量边界 —— 给生图模型一个不可商量的框架。
                // 只说「风格建议」模型会把数值当参考、照样自由发挥出矩形；必须点明「物理尺寸」「不是风格」。
                "【标签几何真值·不得自由造型（硬性，先定形状再谈创意）】标签的外轮廓形状、宽高比与贴附位置只有一个真值来源："
                + "参考图里实际贴着的标签区域本身。本次测定结果——形状：" + Shape
                + (Outline.Length > 0 ? "；轮廓：" + Outline : "")
                + "；朝向：" + Orientation
                + "；外接框宽高比（宽:高）≈" + Aspect
                + "；横向约占瓶身正面宽度 " + WidthPercent
                + "；纵向范围 " + HeightPercent + "（" + Vertical + "）。"
                + "这是物理尺寸约束，不是风格建议："
                // 数值不可靠时补一句兜底：以参考图观感为准，不照抄数值。
                + (Unreliable ? "（本段数值存在不确定性：若它与第1张参考图肉眼观感明显不一致——例如参考图标签是横向铺满的宽条、而这里写成竖版——"
                               + "一律以第1张参考图的真实观感为准，不要照抄本段数值。）"
                   : "");
            // The shaped-label branch supplies rules ① and ② and mentions the measured outline
            // only when Outline is non-empty. The plain branch supplies only rule ①, which forbids
            // changing a rectangle into any other form. Each branch ends with "；" so the ratio
            // rules can be appended without a joiner.
            string shape = IsShaped
                ? "① 这是【模切异形标签】，不是矩形也不是椭圆：外轮廓必须复刻参考图那条模切曲线——上沿与下沿的弧度、左右边随瓶身的收腰或外扩、"
                  + (Outline.Length > 0 ? "上面量到的轮廓特征、" : "")
                  + "以及凸出的小圆徽/耳翼的位置与大小，全部照做。禁止把异形简化成矩形、圆角矩形、椭圆、胶囊或盾牌；"
                  + "禁止为了排版把曲线边拉直、把内收的边做成垂直、把凸出部分裁掉；禁止反过来把矩形标签画成异形。"
                  + "这条轮廓是生产刀模线，不是装饰边框：禁止臆造成波浪花边、卷边牌匾、盾牌徽章、邮票齿孔、上下对称的花边或任何通用装饰外形；"
                  + "逐边照做——上沿、左边、右边、下沿各按上面描述的走势执行（该平直的平直、该内收的向内收、该外凸的向外凸、该弧形凸起的做弧形凸起），"
                  + "同一条边不得拆成多段起伏的波浪，两侧边不得做成左右对称的花边；描述里没提到的凸起、缺口、耳翼、圆徽一律不加。"
                  + "② 文字与图形必须落在曲线轮廓之内：贴着弧形边的文字要顺着边收进去，弧形处不得出血、不得为了塞字把曲线撑成直角；"
                : "① 标签外轮廓必须是同一形状——参考是矩形就出矩形，不得改成椭圆、胶囊、圆章、盾牌、飘带、异形裁切、多块拼接或环绕瓶身整圈包裹；";
            // 朝向/比例约束不可省 —— 否则模型会把「横版长条」画成「纯竖版长方形」。
            string ratio =
                "③ 朝向必须是【" + Orientation + "】：出成相反朝向（例如该横版却画成竖版长条）即为废稿，必须重画；"
                + "外接框宽高比必须落在上述值的 ±8% 内，不得为了版面好看改成长条、正方形或超宽横条；"
                + "④ 四边内边距、信息分区的位置与比例按同一套比例复刻，所有文字与图形必须完整落在轮廓内，禁止出血或压到轮廓外；"
                + "⑤ 唯一允许变化的是工艺层面（圆角半径微调、局部光油、烫金描边），基础轮廓形状一律不动；"
                + "⑥ 成品画布里【标签本体】的宽高比必须等于上面的实测值（±8%）：标签是" + Orientation + "就出" + Orientation
                + "，不得为了填满画布把标签拉长、压扁或转成相反朝向；画布比例与标签不一致时，用四周留白补齐（浅灰/白底），绝不靠拉伸标签来适配画布。";
            // The order is fixed: header, shape clause, ratio rules. This keeps the numbered rules
            // after the header's closing colon. In the ratio rules, Orientation appears three
            // times so the required direction is stated at each point where it is checked.
            return s + shape + ratio;
        }
    }
}
