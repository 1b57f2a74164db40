/*
 * Helpers for a label design pipeline. They resample a bitmap to fit a target canvas, pick the
 * nearest aspect-ratio bucket, move files to unique sanitized names, turn exceptions into failure
 * records, and build Chinese prompt rules for legible text and verbatim capacity. Resampling runs
 * in two separable passes: a horizontal pass into a float buffer, then a vertical pass into a
 * centered Bgra32 canvas, both using weights from ResizeWeights. MoveUnique picks names under the
 * shared NameLock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
namespace ObneTec.Client.Services;
public sealed partial class NativeLabelDesign {
    /// <summary>
    /// Scales by the smaller ratio so the whole image fits. For example, 2000x1000 into 1024x1024
    /// gives ratio 0.512, w=1024 and h=512, and the image is later centered with dy=256. Pixels are
    /// copied as 4 bytes each.
    /// </summary>
    private static BitmapSource ContainLanczos(BitmapSource source,int tw,int th,CancellationToken ct){int srcWidth=source.PixelWidth,srcHeight=source.PixelHeight;if(srcWidth==tw&&srcHeight==th)return source;double ratio=Math.Min(tw/(double)srcWidth,th/(double)srcHeight);int w=Math.Max(1,(int)Math.Round(srcWidth*ratio)),h=Math.Max(1,(int)Math.Round(srcHeight*ratio));
        // Estimates the source bytes, the float buffer (4 channels of 4-byte floats), the scaled
        // image and the canvas, and throws before allocating if the total exceeds 256 MiB.
        if((long)srcWidth*srcHeight*4+(long)w*srcHeight*4*4+(long)w*h*4+(long)tw*th*4>268435456L)throw BusinessApi.NotSent("等比回贴超过256MB单任务工作预算，原生成证据留待审。","canvas_memory_limit");
        byte[] sp=new byte[srcWidth*srcHeight*4];source.CopyPixels(sp,srcWidth*4,0);var xw=ResizeWeights(srcWidth,w);var yw=ResizeWeights(srcHeight,h);float[] tmp=new float[w*srcHeight*4];
        // Colour is premultiplied by alpha so transparent pixels don't bleed their colour into
        // neighbours. Alpha itself is summed unpremultiplied.
        for(int y=0;y<srcHeight;y++){ct.ThrowIfCancellationRequested();for(int x=0;x<w;x++){var wt=xw[x];int dst=(y*w+x)*4;for(int k=0;k<wt.Values.Length;k++){int src=(y*srcWidth+wt.Start+k)*4;float alpha=sp[src+3]/255f;for(int c=0;c<3;c++)tmp[dst+c]+=sp[src+c]*alpha*wt.Values[k];tmp[dst+3]+=sp[src+3]*wt.Values[k];}}}
        byte[] px=new byte[tw*th*4];int dx=(tw-w)/2, dy=(th-h)/2;
        for(int y=0;y<h;y++){ct.ThrowIfCancellationRequested();for(int x=0;x<w;x++){var wt=yw[y];float[] acc=new float[4];for(int k=0;k<wt.Values.Length;k++)for(int c=0;c<4;c++)acc[c]+=tmp[((wt.Start+k)*w+x)*4+c]*wt.Values[k];
                // Dividing by the clamped alpha undoes the premultiply, and fully transparent
                // pixels get colour 0. Canvas bytes outside the centered region stay zero, which
                // is transparent.
                float alpha=Math.Clamp(acc[3]/255f,0f,1f);int di=((y+dy)*tw+x+dx)*4;for(int c=0;c<3;c++)px[di+c]=Pixel(alpha>0?acc[c]/alpha:0);px[di+3]=Pixel(acc[3]);}}
        var output=BitmapSource.Create(tw,th,96,96,System.Windows.Media.PixelFormats.Bgra32,null,px,tw*4);output.Freeze();return output;}
    private static byte Pixel(float value)=>(byte)Math.Clamp((int)Math.Round(value),0,255);
    /// <summary>
    /// When downscaling, scale widens the kernel to cover 3 output-pixel widths of input. When
    /// upscaling, scale stays 1, so support is 3 input pixels.
    /// </summary>
    private static Weights[] ResizeWeights(int input,int output){var weights=new Weights[output];double scale=Math.Max(1,input/(double)output),support=3*scale;
        for(int o=0;o<output;o++){double center=(o+.5)*input/output;int first=Math.Max(0,(int)Math.Floor(center-support+.5)),last=Math.Min(input,(int)Math.Floor(center+support+.5));var values=new float[last-first];double total=0;
            // Lanczos-3 kernel: sinc(x)·sinc(x/3), equal to 1 at zero and 0 for |x|≥3.
            for(int i=0;i<values.Length;i++){double x=(first+i+.5-center)/scale,w=Math.Abs(x)<1e-10?1:(Math.Abs(x)>=3?0:Math.Sin(Math.PI*x)*Math.Sin(Math.PI*x/3)/(Math.PI*Math.PI*x*x/3));values[i]=(float)w;total+=w;}
            // Normalizing so each window sums to 1 keeps edge pixels from darkening where the
            // window was clipped to the image.
            for(int i=0;i<values.Length;i++)values[i]=(float)(values[i]/total);weights[o]=new(first,values);}
        return weights;}
    private static string SnapRatio(int width,int height) {
        double ratio=width/(double)height;
        // Nearest bucket by absolute ratio difference. OrderBy is stable, so ties go to the
        // earlier bucket in RatioBuckets.
        var best=RatioBuckets.OrderBy(bucket=>Math.Abs(bucket.W/(double)bucket.H-ratio)).First();return $"{best.W}x{best.H}";
    }

    private static string MoveUnique(string source,string directory,string stem){
        lock(NameLock){
            string extension=Path.GetExtension(source),safe=SafeToken(stem),target=Path.Combine(directory,safe+extension);int suffix=2;
            while(File.Exists(target))target=Path.Combine(directory,safe+"_"+suffix++.ToString()+extension);
            File.Move(source,target);return target;
        }
    }
    /// <summary>
    /// Replaces control and invalid filename characters with '_', trims trailing dots and spaces,
    /// and caps the length at 100. An empty result falls back to a fixed default name.
    /// </summary>
    private static string SafeToken(string value){string safe=new(value.Select(c=>char.IsControl(c)||Path.GetInvalidFileNameChars().Contains(c)?'_':c).ToArray());safe=safe.Trim().TrimEnd('.',' ');if(safe.Length>100)safe=safe[..100].TrimEnd('.',' ');return safe.Length==0?"标签":safe;}
    /// <summary>
    /// Switch arms are tried in order, so the business cancellation type is matched before the
    /// general OperationCanceledException. Anything unmatched becomes local_processing_failed.
    /// </summary>
    private static NativeLabelFailure Failure(string stage,string item,Exception ex)=>ex switch{BusinessApiException domain=>new(stage,item,domain.Code,domain.Message,domain.RequestState,domain.TaskId),BusinessApiCancellationException cancelled=>new(stage,item,"outcome_unknown","取消了等待，不代表云端任务取消；不自动重提。",cancelled.RequestState,cancelled.TaskId),OperationCanceledException=>new(stage,item,"cancelled","已停止；已有结果保留，原请求不自动重提。",null,null),JsonException=>new(stage,item,"visual_response_invalid","视觉/素材JSON无效或不确定；不猜测通过、不重提，已下载证据留待审。",null,null),_=>new(stage,item,"local_processing_failed","本地素材读取、解码、规范化或保存失败；不重新出图。",null,null)};
    private static bool Operational(Exception ex)=>ex is BusinessApiException or OperationCanceledException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException or FormatException or OverflowException or JsonException or COMException;
    /// <summary>
    /// With a brand, the prompt allows four text slots. Without one, it allows three and requires
    /// the brand slot to be removed or replaced with graphics.
    /// </summary>
    private static string TextLegibilityRule(bool hasBrand)=>"【文字可读性·硬性·与版式同级】本图所有汉字由你逐笔画出，笔画一糊整张标签即废，故：① 肌理、纸纹、水彩晕染、网点、放射线、颗粒、细密插画、摄影反光与景深虚化只做在文字之外——每个字必须压在平坦的单色衬底上（纯色块或同色系极轻渐变）；字下确实没有干净底时，先在字下铺一块单色衬底（四边内缩留出至少半个字高的边距）再印字；② 主标题用粗黑/特粗字重，单个汉字字高不得小于画布高度的 9%；次级文字（"+(hasBrand?"卖点、品牌名、规格说明":"卖点、规格说明")+"）字高不得小于画布高度的 2.4%，且一律用粗体正体——不倾斜、不变形拉长、不加发光描边；③ 笔画必须完整、互不粘连、不残不缺、不改字形；空间不够就整体缩小一号，绝不许把笔画挤在一起糊成一团；"+(hasBrand?"④ 全图只允许出现四处文字：品名、容量、品牌名、真实卖点（整组卖点只占一处，见【设计质感】），此外不许出现任何其它文字——":"④ 全图只允许出现三处文字：品名、容量、真实卖点（整组卖点只占一处，见【设计质感】），此外不许出现任何其它文字——**原品牌位一格字都不许印**（自造中文品牌词、英文品牌词、拼音缩写、系列名同样禁止），该位置要么整个取消、让内容上移，要么换成与本档风格一致的纯图形装饰；⛔ 不许留空白色块/空牌位；")+"不许加副标题、标语、印章文字、小字说明、装饰字母；英文只许 ≤2 个单词的短标识，绝不印长英文句；⑤ 小字不要贴装饰形状走："+(hasBrand?"品牌名/容量":"容量/卖点")+"若落在斜切色块、丝带、角标、插画边缘上，向最近的干净区域平移印刷，不许为了让字贴合装饰形状而挤压、切边或换行断字。";
    /// <summary>
    /// The user's capacity string is embedded three times so its exact characters and letter case
    /// are repeated.
    /// </summary>
    private static string CapacityVerbatim(string cap)=>$"【容量原文锁死·最高优先级】标签上所有容量/规格文字必须逐字符照排用户原文「{cap}」：数字、字母大小写、单位写法一个字符都不许变。严禁单位换算或数值改写（如 mL 不得写成 L 或「升」、L 不得写成 mL、2500mL 不得变成 2.5L、1500mL 不得变成 1.5L），不得增删空格、小数点或变换写法；设计稿角标、规格栏与正文出现容量处一律用原文。"+"单位字母大小写与「"+cap+"」完全一致——本单是「"+cap+"」，照抄这一串，不许写成 ML／Ml／mL。";
}
