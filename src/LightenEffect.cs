/*
 * Wraps the pixel shader loaded from Shader/Lighten.ps as a WPF effect over three brush samplers.
 * Input is the element's content on register 0, and Blend and Guide occupy registers 1 and 2. All
 * instances share one static PixelShader. Each constructor uploads the sampler values once.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace AddinMediaShader 
{
    public class LightenEffect : ShaderEffect 
    {
        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(LightenEffect), 0);
        public static readonly DependencyProperty BlendProperty = RegisterPixelShaderSamplerProperty("Blend", typeof(LightenEffect), 1);
        public static readonly DependencyProperty GuideProperty = RegisterPixelShaderSamplerProperty("Guide", typeof(LightenEffect), 2);
        /// <summary>
        /// Shared by every instance; its UriSource is assigned once in the static constructor.
        /// </summary>
        private static PixelShader pixelShader = new PixelShader();
        static LightenEffect()
        {
            pixelShader.UriSource = Global.MakePackUri("Shader/Lighten.ps");
        }

        public LightenEffect()
        {
            this.PixelShader = pixelShader;
            // WPF fills constant register 6 with pixel-size texture-coordinate derivatives.
            this.DdxUvDdyUvRegisterIndex = 6;
            // These pushes are needed because callbacks run only on value changes, not for
            // defaults.
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(BlendProperty);
            this.UpdateShaderValue(GuideProperty);
        }
        public LightenEffect(Brush blend, Brush guide)
        {
            this.PixelShader = pixelShader;
            this.DdxUvDdyUvRegisterIndex = 6;
            this.Blend = blend;
            this.Guide = guide;
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(BlendProperty);
            this.UpdateShaderValue(GuideProperty);
        }

        [System.ComponentModel.Browsable(false)]
        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }
        public Brush Blend
        {
            get { return (Brush)GetValue(BlendProperty); }
            set { SetValue(BlendProperty, value); }
        }
        public Brush Guide
        {
            get { return (Brush)GetValue(GuideProperty); }
            set { SetValue(GuideProperty, value); }
        }
    }
}
