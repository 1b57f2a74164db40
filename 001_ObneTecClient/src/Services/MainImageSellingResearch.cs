/*
 * Holds the shared prompt text that tells a language model where selling points come from, in a
 * full form and a short form, and builds a per-image angle plan. AnglePlan calls Angle once for
 * each image number from 1 upward, so image n gets angle (n-1) mod 5 and the five fixed angles
 * repeat.
 */
using System.Text;

namespace ObneTec.Client.Services;

/// <summary>
/// 主图/附图文案的「卖点来源」说明，所有走大模型的路径都拼同一份。
/// 角度说明只管分工，不填赛道词汇。
/// </summary>
public static class MainImageSellingResearch
{
    /// <summary>
    /// 卖点/文案来源的完整说明：七个问法、三层理由、落笔前那五件事、事实核对与自检。
    /// </summary>
    public const string Brief =
        "【卖点怎么找：照真实买家的原话找，别按产品属性编】\n" +
        "1 检索式：用该品类买家真会打的词，把下面七种问法在心里各过一遍——\n" +
        "  品类词+缺点 / +避雷 / +智商税 / +有必要买吗 / +对比 / +平替 / +太贵了。\n" +
        "  只取「反复被不同人提到 + 这个产品真做得到」的那几条抱怨，其余当噪音丢掉。\n" +
        "2 三层理由，每条卖点至少落一层：\n" +
        "  功能性——规格、效果（清洁力、续航、容量、耐用）；\n" +
        "  情境性——在什么场景用、替掉了哪件麻烦事；\n" +
        "  情绪性——买完之后的感受（省心、不被家人念叨、不用返工）。\n" +
        "3 落笔前先定五件事：用户最在意哪个性能 / 在什么环境下用 / 哪个环节反复出问题 / 我能解决哪一个 / 他正拿谁做参照（贵牌还是平替）。\n" +
        "4 痛点必须过产品事实核对：产品真做到了，才能反过来说成卖点；产品做不到的（本来就防不住漏），只能当规避项，⛔ 绝不能写成卖点。\n" +
        "5 特性≠买点。「低噪音」是参数，「晚上开着睡也不被吵醒」才是买点。所以每句的骨架必须是「场景+结果」或「结果（带场景暗示）」，⛔ 不许只写属性词（静音/强效/大容量/耐用）。\n" +
        "6 包装上写着「多功能 / 多场景 / 通用 / 全屋」时，各张卖点必须分散到**不同的使用对象**上（灶台、瓷砖墙、水槽、台面、地面、玻璃…），⛔ 不许整批都写成同一个场景专用。\n" +
        "7 说人话：每条必须是语义完整的中文短句，能一口气读完；⛔ 不许出现「很快化」「收好工」「更省心省力」这种半截动词或生造搭配；主标不超过 10 个字，超了宁愿换一个说法，不许把词尾巴砍掉凑长度。\n" +
        "8 最后自检：这句话找不到对应的买家原话和具体场景，就是我脑补的，删掉重写；再把每句念一遍，念不顺的同样删掉重写。";

    /// <summary>
    /// 同一份说明的精简版：管「卖点该是结果还是属性」，不管写法骨架。
    /// </summary>
    public const string BriefShort = "【写卖点前先想清楚】买家会怎么抱怨这个品类（缺点/避雷/智商税/有必要买吗/对比/平替/太贵了），只取「反复被提到 + 这件产品真做得到」的，产品做不到的只能当规避项，⛔ 不许写成卖点。每句都要落一层理由：功能性（效果/规格）、情境性（什么场景用、替掉什么麻烦）、情绪性（买完的感受：省心/不被念叨/不用返工）。特性不是买点——「低噪音」是参数，「晚上开着睡也不被吵醒」才是买点，所以每句必须是「场景+结果」，⛔ 不许只写属性词。想不出具体场景的那句就是脑补的，删掉。写出来念一遍，念不顺或半截动词（「很快化」「收好工」）一律重写。";

    /// <summary>
    /// 每张图的角度。n 从 1 起（小于 1 按 1 算），按 功能性 / 情境性 / 情绪性 / 对比 / 避雷反击 五个角度循环。
    /// </summary>
    public static string Angle(int n)
    {
        // Zero and negative numbers fall back to the first angle, so the modulo below never sees a
        // negative operand; n = 0 yields the same text as n = 1.
        if (n <= 0) n = 1;
        // Angles repeat every five images: n = 7 gives (7-1)%5 = 1, the second angle, the same as
        // n = 2.
        return ((n - 1) % 5) switch
        {
            0 => "功能性（最硬的那个效果：清洁力/续航/容量里最戳人的一个）",
            1 => "情境性（最典型的一个使用场景 + 它替掉了哪件麻烦事）",
            2 => "情绪性（用完之后的真实感受，写成具体好处：不用返工/不被念叨/省下一小时）",
            3 => "对比（比贵牌省在哪、比平替耐用在哪儿，不许提价格数字）",
            _ => "避雷反击（正面对上「智商税/有必要买吗」，给一个能验证的理由）",
        };
    }

    /// <summary>
    /// 按张数生成角度分工表，每张一行；张数不大于 0 时返回空串。
    /// </summary>
    public static string AnglePlan(int groups)
    {
        // Returns an empty string rather than a lone header when there are no images, so
        // concatenating the result adds nothing.
        if (groups <= 0) return "";
        var s = new StringBuilder();
        s.Append("【各张角度（不许互换，换了就等于两张说同一件事）】\n");
        for (var i = 1; i <= groups; i++)
        {
            // Numbering starts at 1 so each line's label matches the argument passed to Angle;
            // with groups = 6 the sixth line repeats the first angle.
            s.Append("第").Append(i).Append("张：").Append(Angle(i)).Append('\n');
        }
        return s.ToString();
    }
}
