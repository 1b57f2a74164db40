/*
 * Holds pixel-measured geometry of a product bottle (size, handle-hole position and shape, neck
 * width, edge tilt, a ten-segment width profile) and renders it as Chinese prompt text. Prompt()
 * builds a list of lines in a fixed order: aspect ratio, handle hole, optional neck, contour rule,
 * pose invariants, then an optional profile table. HoleMeasured and PoseMeasured decide whether
 * default values are stated as measurements or replaced by copy-the-image wording.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObneTec.Client.Services
{
    /// <summary>
    /// 产品图的「结构真值」。
    ///
    /// <para>定性描述给出的是「这张图长什么样」，生成图要的是「这只瓶每个像素放在哪里」，
    /// 所以本类用<b>像素实测的百分比参数</b>描述产品：瓶身宽高比、提手孔的
    /// 中心位置与尺寸、孔是封闭孔还是顶部开口、有没有收窄的瓶颈、两侧边缘倾角以及瓶型轮廓剖面，
    /// 然后原样缝进提示词，保证生成图吃到的是一份机读的几何规格。</para>
    /// </summary>
    public sealed record ProductGeometry(
        int BottleWidth,
        int BottleHeight,
        bool HasHandleHole,
        int HoleLeftPercent,
        int HoleTopPercent,
        int HoleWidthPercent,
        int HoleHeightPercent,
        /// <summary>孔的宽高比（横 ÷ 高）。横向扁椭圆远大于 1，纵向扁椭圆远小于 1。</summary>
        double HoleAspect,
        /// <summary>孔被四周的瓶体整个包住（封闭孔）。false 表示孔开到了瓶顶之外（顶部开口的拱形缺口）。</summary>
        bool HoleClosed,
        bool HasNarrowNeck,
        /// <summary>窄颈段的平均宽度占瓶身宽的百分比；只在 <see cref="HasNarrowNeck"/> 为 true 时有意义。</summary>
        int NeckWidthPercent,
        /// <summary>
        /// 左侧边缘偏离垂线的角度（度）。0 表示左边缘绷直。
        /// 产品图可以是斜着拍的，<b>成品必须带着同样的角度</b>，
        /// 不能被「产品正立摆放」的提示词摆正。
        /// </summary>
        double LeftEdgeDeg = 0,
        /// <summary>右侧边缘偏离垂线的角度（度）。算法同 <see cref="LeftEdgeDeg"/>。</summary>
        double RightEdgeDeg = 0,
        /// <summary>
        /// 姿态是否真的从图里测出来了。false 时两条边按定义是 0°（垂直），
        /// 但那只是「没测」的静默默认值，必须和「测出来是端正的」区分开。
        /// </summary>
        bool PoseMeasured = false,
        /// <summary>
        /// 把瓶身从顶到底等分 10 段、每段最宽处占瓶身总宽的百分比（10 个数）。
        /// 测不到时为 null，此时提示词里不写这一项。
        /// </summary>
        int[]? WidthProfile = null,
        /// <summary>
        /// 提手孔是否<b>真的</b>测定过。
        /// false 表示这张图没有 alpha（未抠图 / 抠图漏掉），<see cref="HasHandleHole"/> 只是用默认值填进去的——
        /// 绝不能把它当「实测：无孔」往提示词里写。
        /// </summary>
        bool HoleMeasured = true)
    {
        /// <summary>
        /// Gives 0 when BottleHeight is zero or negative, so Prompt never divides by zero; a
        /// 300×600 bottle gives 0.5.
        /// </summary>
        public double Aspect => BottleHeight > 0 ? (double)BottleWidth / BottleHeight : 0;

        public string Prompt()
        {
            // InvariantCulture keeps a period as the decimal separator whatever the machine
            // locale, so the numbers read the same in every prompt.
            var aspect = Aspect.ToString("0.000", CultureInfo.InvariantCulture);
            // The allowed band is ±5% of the measured aspect: 0.500 becomes 0.475~0.525.
            var aspectMin = (Aspect * 0.95).ToString("0.000", CultureInfo.InvariantCulture);
            var aspectMax = (Aspect * 1.05).ToString("0.000", CultureInfo.InvariantCulture);

            var lines = new List<string>
            {
                "【产品几何真值·实测（硬性·照抄，不许再创作）】",
                $"产品图实测：瓶身整体宽高比 = {aspect}（宽 ÷ 高），成品必须落在 {aspectMin}~{aspectMax}；横向拉宽或压扁超过 5% 即整张重做。",
            };

            // 提手孔：两种已知写法各有各的错误方向，所以分两段写，不混在一起。
            if (HasHandleHole)
            {
                // HoleAspect of 1.25 or more is called a horizontal ellipse, 0.8 or less a
                // vertical one, anything between near-round; 1.0 falls in the round case.
                var shape = HoleAspect >= 1.25 ? "横向扁椭圆孔" : HoleAspect <= 0.8 ? "纵向竖椭圆孔" : "接近正圆的孔";
                var opening = HoleClosed ? "**封闭**（四周都是瓶体）" : "顶部开口（孔开到瓶顶成拱形缺口）";
                // Each range runs from the start percent to start plus size: HoleLeftPercent 30
                // with HoleWidthPercent 40 is written as 30%~70%.
                lines.Add(
                    $"提手孔：有，{opening}，{shape}，宽高比约 {HoleAspect:0.00}；" +
                    $"位于左侧 {HoleLeftPercent}%~{HoleLeftPercent + HoleWidthPercent}%、" +
                    $"上部 {HoleTopPercent}%~{HoleTopPercent + HoleHeightPercent}%。" +
                    (HoleClosed ? "→ 必须保留这个封闭孔，严禁画成顶部开口的拱形缺口。" : "→ 必须保留顶部开口的拱形缺口，不许改成封闭孔。"));
            }
            else
            {
                // 只有「实测出没有孔」才能下结论说「无 → 禁止手提壶」。
                // 没有 alpha 通道（图没抠图 / 抠图漏了）时孔是测不到的，这个 false 只是默认值：
                // 此时若还写「无」，会拿一个静默的兜底压掉产品图里真实存在的封闭孔或拱形缺口。
                lines.Add(HoleMeasured
                    ? "提手孔：无 → 成品禁止凭空加提手孔、禁止画成带缺口的手提壶。"
                    : "提手孔：本张产品图不带透明通道、孔洞无法本地测定 → 按产品图**如实复制**：图上有的提手孔/拱形缺口/封闭孔一律照原样保留，孔的形状、位置、大小比例逐处照抄；图上确实没有的，也不许凭空加。");
            }

            // NeckWidthPercent is read only inside this branch, matching its documented meaning.
            if (HasNarrowNeck)
            {
                lines.Add(
                    $"顶部窄颈/泵头：最上 5% 高度内只有约 {NeckWidthPercent}% 瓶宽的细长部件 → " +
                    "必须保留「细颈→瓶肩→瓶身」的落差，严禁把泵头画成与瓶身同宽的方块、严禁压平瓶肩。");
            }

            lines.Add("瓶身轮廓（肩线斜率、瓶底收边、圆角大小）逐段照抄产品图，禁止改成立方体/盒子形。");

            // 姿态必须量化成因果句：倾角就是那个前提——不是每个产品都端正，
            // 歪就是歪，照抄，别摆正。
            var leanOk = !PoseMeasured
                        || (System.Math.Abs(LeftEdgeDeg) <= 2.0 && System.Math.Abs(RightEdgeDeg) <= 2.0);
            // With PoseMeasured false the sentence claims a frontal shot and no angles are
            // printed. When measured, both edges must be within ±2° to count as upright; left +1.5
            // and right −3.0 fails on the right edge. The +0.00;-0.00 format always shows a sign,
            // so 1.5 prints as +1.50.
            var leanLine = PoseMeasured
                ? $"产品图实测：左边缘 {LeftEdgeDeg:+0.00;-0.00}°、右边缘 {RightEdgeDeg:+0.00;-0.00}°" +
                  (leanOk ? "（基本端正）。" : "（本身带这个倾角，成品照抄同一角度，严禁摆正）。")
                : "产品图是正面平视拍摄的。";
            // This invariants line is added unconditionally, after the lean sentence is chosen.
            lines.Add(
                "【形状不变式（硬性）】" + leanLine +
                "姿态照抄产品图：正立就正立、本身斜就同角度；⛔ 场景原瓶的倾斜/倒液都不构成对新产品角度的要求。" +
                "在瓶自身坐标系里必须全部成立，摆正或斜放都不能破：" +
                "①左右两条侧边**互相平行**（夹角 ≤1.5°），严禁梯形；" +
                "②瓶底与瓶顶平行、且都垂直于两侧边；" +
                "③截面上下等宽（肩部与瓶颈按图收窄除外）；" +
                "④四角完整圆润，严禁斜切（尤其瓶底两角）；" +
                "⑤肩线、腰线、瓶底倒角的转折高度与产品图一致。" +
                "⛔ 场景透视只作用于背景与台面，不代表产品要跟着被压歪：" +
                "只允许整体平移 + 等比缩放，不许旋转、斜切、梯形化、压扁或拉伸。" +
                "→ 判据：成品那只产品缩放后与产品图叠放，轮廓与倾角都应完全重合；" +
                "出现角度不同、两侧不平行、梯形、鼓肚、斜切角，说明这只产品被**重画**了，本张判废稿。");

            // 瓶型轮廓剖面：必须写成一个可执行的数表，否则又退化成形容词。
            if (WidthProfile != null && WidthProfile.Length == 10)
            {
                // The table is written only when the profile has exactly ten entries; null or any
                // other length leaves the section out.
                var profile = string.Join(" / ", WidthProfile);
                // 哪一段最宽：那里就是「肩/膨胀」的位置，也是方盒子最容易错的地方。
                var widest = 0;
                // The strict comparison keeps the first of equal maxima: {80, 95, 95, …} picks
                // index 1.
                for (var i = 1; i < WidthProfile.Length; i++) if (WidthProfile[i] > WidthProfile[widest]) widest = i;
                // Segment index maps to a tenth of the height: index 3 gives 30%~40%.
                var widestAt = $"{widest * 10}%~{(widest + 1) * 10}%";
                lines.Add("【瓶型轮廓剖面 · 实测（硬性 · 照抄这个数表，它是这只瓶的形状指纹）】" +
                          $"把产品图里这只瓶从**瓶顶到瓶底**等分成 10 段，每段最宽处的宽度占瓶身总宽的比例，从上到下依次是：**{profile}**（%）。" +
                          $"最宽的一段出现在瓶身高度的 **{widestAt}** 处。" +
                          "→ 这十个数就是这只瓶的轮廓：肩部收得多快、腰有没有收、瓶底是否外扩、整体是方是圆，全在里面。" +
                          "成品里这只瓶（**转回水平后**，也就是按它自身的坐标系量）任何一段的宽度与上表相差都不许超过 8 个百分点；" +
                          "所有 10 段必须是这串数字描述的同一条轮廓，不许「看着差不多」另画一只。" +
                          "⛔ 特别禁止把它简化成「上下同宽的圆桶 / 方盒 / 水滴形」——只有当上面十个数本身就都在 88~100 之间时，才允许画成近似同宽。" +
                          "⛔ 也不许为了凑宽高比而整体拉伸：宽高比见上一条，轮廓剖面见这一条，两者必须同时满足。");
            }

            // The result always has five lines, plus one each for the neck and the profile when
            // present, so at most seven.
            return string.Join("\n", lines);
        }
    }
}
