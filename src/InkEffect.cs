/*
 * Applies the pixel shader loaded from Shader/Ink.ps with three brush samplers and one numeric
 * constant. Input, Blend and Guide map to sampler registers 0 to 2, and Alpha maps to constant
 * register 0. The class loads one shared PixelShader. Each constructor binds it, then uploads all
 * four values so that defaults reach the shader.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace AddinMediaShader 
{
    public class InkEffect : ShaderEffect 
    {
        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(InkEffect), 0);
        public static readonly DependencyProperty BlendProperty = RegisterPixelShaderSamplerProperty("Blend", typeof(InkEffect), 1);
        public static readonly DependencyProperty GuideProperty = RegisterPixelShaderSamplerProperty("Guide", typeof(InkEffect), 2);
        /// <summary>
        /// Alpha is a double whose change callback copies it into shader constant register 0. It
        /// starts at 0.0.
        /// </summary>
        public static readonly DependencyProperty AlphaProperty = DependencyProperty.Register("Alpha", typeof(double), typeof(InkEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));
            
        private static PixelShader pixelShader = new PixelShader();
        static InkEffect()
        {
            pixelShader.UriSource = Global.MakePackUri("Shader/Ink.ps");
        }

        public InkEffect()
        {
            this.PixelShader = pixelShader;
            // WPF writes the texture-coordinate step per pixel to constant register 6, keeping it
            // apart from Alpha in register 0.
            this.DdxUvDdyUvRegisterIndex = 6;
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(BlendProperty);
            this.UpdateShaderValue(GuideProperty);
            // The change callback fires only on changes, so this call is what delivers the default
            // 0.0 when Alpha is never set.
            this.UpdateShaderValue(AlphaProperty);
        }
        public InkEffect(Brush blend, Brush guide)
        {
            this.PixelShader = pixelShader;
            this.DdxUvDdyUvRegisterIndex = 6;
            // Set these first so the uploads below send the given brushes.
            this.Blend = blend;
            this.Guide = guide;
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(BlendProperty);
            this.UpdateShaderValue(GuideProperty);
            this.UpdateShaderValue(AlphaProperty);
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
        public double Alpha
        {
            get { return (double)GetValue(AlphaProperty); }
            set { SetValue(AlphaProperty, value); }
        }
    }
}
