/*
 * Runs a small XNA game with a title screen and five stages, all chosen by the stage field, where
 * 5 means the title. On the title the camera orbits a model as the mouse moves, and a left click
 * casts a ray that picks a stage from the nearest mesh's bounding sphere. In a stage the window is
 * split into two half-width viewports that show a left and a right model from a shared,
 * mouse-dragged yaw. A left click casts a ray into the clicked half and plays one cue on a hit of
 * that side's answer model or another on a miss. Update rebuilds the view matrices that Draw then
 * uses, and Init must run after each stage change.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Collision;

namespace BugXNA
{
    /// <summary>
    /// Holds the two projections set once in Initialize and the three view matrices that Update
    /// rebuilds every frame and that Draw and the click rays read back.
    /// </summary>
    public struct Camera
    {
        public float NearPlane;
        public float FarPlane;
        public float AspectRatio;
        /// <summary>
        /// Projection for a half-width viewport, built with half the window's aspect ratio; both
        /// stage halves and their click rays use it.
        /// </summary>
        public Matrix halfProjection;
        /// <summary>
        /// Full-window projection, used only on the title screen.
        /// </summary>
        public Matrix Projection;
        public Matrix titleView;
        public Matrix leftView;
        public Matrix rightView;
    }

    public class Game1 : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        ContentManager content;


        Model Title;
        /// <summary>
        /// The four model arrays hold five entries each and are indexed by stage 0 to 4; Bug models
        /// are drawn, while Answer models only supply the bounding sphere of their first mesh for
        /// click tests.
        /// </summary>
        Model[] BugL;
        Model[] BugR;
        Model[] AnswerL;
        Model[] AnswerR;
        //カメラ視点で横回転させる用の角度
        float rotation;
        /// <summary>
        /// Extra yaw in degrees added on top of rotation for each half; Init starts the right side
        /// 180 degrees from the left.
        /// </summary>
        float rotationL;
        float rotationR;
        //虫の角度・絶対位置
        Matrix rotX_trans;
        //フラグ
        int mouseX;
        /// <summary>
        /// Together with mouseX, holds the pointer position from the previous stage update, so a
        /// right drag can turn by the difference.
        /// </summary>
        int mouseY;
        /// <summary>
        /// Edge flag for the left button in stages: a click is handled only while it is false, it
        /// turns true once handled, and it turns false again only after an update with the button
        /// released.
        /// </summary>
        bool leftFlg;
        /// <summary>
        /// 0 until the first hit, 1 after a hit on the left half, 2 after a hit on the right half;
        /// only Init sets it back to 0.
        /// </summary>
        int AnswerLR;        //SE再生用

        AudioEngine audioEngine;
        WaveBank waveBank;
        SoundBank soundBank;

        Viewport titleViewport;
        Viewport leftViewport;
        Viewport rightViewport;

        Camera cam = new Camera();

        //現在のレベル  タイトルなら５
        int stage = 5;


        #region クラス共通処理
        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            content = new ContentManager(Services);
            IsFixedTimeStep = true;
            // 500000 ticks of 100 ns is 50 ms, so Update runs at a fixed 20 times per second and
            // every per-update step below is tied to that rate.
            TargetElapsedTime = new TimeSpan(500000);
            // With a 1280 by 720 back buffer, each half viewport below is 640 by 720.
            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;

        }

        #endregion

        #region Update & Draw

        /// <summary>
        /// ゲームが実行を開始する前に必要な初期化を行います。
        /// ここで、使用するサービスを問い合わせて、
        /// 必要なグラフィック以外のコンテンツをロードすることができます。Window.Titleただし
        /// 関連する全てのコードを呼び出す事ができるように、
        /// これを呼んでください。
        /// </summary>
        /// 

        protected override void Initialize()
        {
            IsMouseVisible = true;
            titleViewport = graphics.GraphicsDevice.Viewport;
            
            // viewport設定
            leftViewport = titleViewport;
            rightViewport = titleViewport;
            leftViewport.Width = leftViewport.Width / 2;

            rightViewport.Width = rightViewport.Width / 2;
            // The right half starts where the left half ends, e.g. X 640 for a 1280-wide window,
            // so the two halves never overlap.
            rightViewport.X = leftViewport.Width;

            // These planes are reused as the two depths passed to Unproject when building click
            // rays.
            cam.NearPlane = 0.0001f;
            cam.FarPlane = 100.0f;

            // For 1280 by 720 this is about 1.78, and the half projection below uses about 0.89 to
            // match a 640-wide viewport.
            cam.AspectRatio = (float)Window.ClientBounds.Width / Window.ClientBounds.Height;
            cam.Projection = Matrix.CreatePerspectiveFieldOfView(
                MathHelper.PiOver4, cam.AspectRatio,
                cam.NearPlane, cam.FarPlane);
            cam.halfProjection = Matrix.CreatePerspectiveFieldOfView(
                MathHelper.PiOver4, cam.AspectRatio / 2,
                cam.NearPlane, cam.FarPlane);
            // Set once here; nothing in Update or Draw changes these states.
            graphics.GraphicsDevice.BlendState = BlendState.NonPremultiplied;
            graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            graphics.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            // Stage is still 5 at this point, so Init resets only the rotations, answer state and
            // stored mouse position.
            Init();
            base.Initialize();
        }

        /// <summary>
        /// Resets per-stage state. It must run after stage has been set, because it reads stage to
        /// choose the camera tilt and offset.
        /// </summary>
        private void Init()
        {
            rotation = 0f;
            rotationL = 0f;
            rotationR = 180f;
            AnswerLR = 0;

            // The title keeps whatever rotX_trans it had; only stages 0 to 4 have entries in the
            // tables below.
            if (stage < 5)
            {
                float[] rot = { 20.0f, 16.0f, 18.0f, 15.0f, 10.0f };

                Vector3[] trans = {
                                    new Vector3(0, 0, -2f),
                                    new Vector3(0, -0.03f, -1.1f),
                                    new Vector3(0, -0.03f, -0.08f),
                                    new Vector3(0, -0.001f, -0.003f),
                                    new Vector3(0, -0.4f, -0.5f),
                                  };

                // Points are first turned by the yaw that Update multiplies in on the left, then
                // tilted about X and shifted; stage 0 tilts 20 degrees and places the model 2
                // units along -Z, in front of the camera.
                rotX_trans = Matrix.CreateRotationX(DegreeToRadian(rot[stage])) *
                            Matrix.CreateTranslation(trans[stage]);
            }

            // Storing the current pointer makes the first right drag start from zero. Setting
            // leftFlg to true means a button still held from the title click is ignored until it
            // is released.
            MouseState ms = Mouse.GetState();
            mouseX = ms.X;
            mouseY = ms.Y;
            leftFlg = true;  //問題用
        }

        /// <summary>
        /// ゲームのロジックを完結するUpdateメソッド
        /// 物理、入力、プレイヤーのステータスをアップデートします
        /// </summary>
        /// <param name="gameTime">現在のゲーム時間</param>
        protected override void Update(GameTime gameTime)
        {
            //入力
            var mouseState = Mouse.GetState();
            int mx = mouseState.X;
            int my = mouseState.Y;

            //次のステージに行く用
            // SE用レイ判定
            Vector3 nearClp; //クリックしたニアクリッピング座標
            Vector3 farClp; //ファークリッピング座標

            if (stage == 5) //カメラの回転のみ
            {
                // マウス移動でCamera回転
                rotation += (titleViewport.Width / 2 - mx) / 100;
                // The step just added uses integer division, so it is whole degrees: with width
                // 1280 and the pointer at x 340, (640 - 340) / 100 = 3 degrees per update. Within
                // 99 pixels of the centre it is 0. These checks wrap the angle back into 0 to 360.
                if (rotation < 0)
                {
                    rotation += 360.0f;
                }
                if (rotation >= 360.0f)
                {
                    rotation -= 360.0f;
                }

                // The scene is turned about Y and then pushed 8 units along -Z, so the camera
                // circles the title model at distance 8.
                cam.titleView = Matrix.CreateRotationY(DegreeToRadian(rotation)) *
                            Matrix.CreateTranslation(0, 0, -8);

                //押したらステージ画面へ  if 押したら　そこのステージへ
                //2Dから3Dの当たり判定検索
                if (mouseState.LeftButton == ButtonState.Pressed)
                {
                    // The pointer is unprojected at two depths with the title projection and view,
                    // giving a far and a near point on the line under the cursor; the ray runs
                    // from the far point toward the near point.
                    Vector3 farPos = titleViewport.Unproject(
                                                            new Vector3(mx, my, cam.FarPlane),
                                                            cam.Projection,
                                                            cam.titleView,
                                                            Matrix.Identity);

                    Vector3 nearPos = titleViewport.Unproject(
                                                            new Vector3(mx, my, cam.NearPlane),
                                                            cam.Projection,
                                                            cam.titleView,
                                                            Matrix.Identity);

                    //クリックした点から３D空間の点を引いてレイに使うベクトルを作る
                    Ray r = new Ray(farPos, Vector3.Normalize(nearPos - farPos));
                    //レイが当たったオブジェクトのインデックス
                    int idx = -1;
                    //レイが当たったオブジェクトの最短距離
                    float rayDist = float.MaxValue;
                    //メッシュ個数
                    for (int i = 0; i < Title.Meshes.Count; i++)
                    {
                        // Each mesh is tested by its bounding sphere alone, and the smallest hit
                        // distance along the ray wins.
                        BoundingSphere bs = Title.Meshes[i].BoundingSphere;
                        float? tmpDist = r.Intersects(bs);
                        // Ray.Intersects returns null on a miss, so only real hits can replace the
                        // current closest one.
                        if (tmpDist != null && tmpDist < rayDist)
                        {
                            idx = i;
                            rayDist = tmpDist.Value;
                        }
                    }

                    //0クリックするとエラーを吐くので、応急
                    if (idx > 0)
                    {
                        // A miss (-1) and mesh 0 are both ignored; mesh 1 maps to stage 0 and mesh
                        // 5 to stage 4. From the next update on, the stage branch handles input
                        // instead.
                        stage = idx - 1;
                        Init();//次の画面に移動したら初期化
                    }
                }
            }
            else
            {
                //ゲーム途中のキー入力系
                //Escキー押したらstageを５に戻すやーつ
                //デバッグ用
                if (Keyboard.GetState().IsKeyDown(Keys.Escape))
                {
                    // Returns to the title without calling Init, so the current yaw carries over
                    // as the title orbit angle.
                    stage = 5;
                }
                else if(mouseState.RightButton == ButtonState.Pressed)
                {
                    // Turns by the pixel movement since the previous update, one degree per pixel;
                    // moving from x 400 to 410 adds 10 degrees to both halves.
                    rotation += (mx - mouseX);
                    if (rotation < 0)
                    {
                        rotation += 360.0f;
                    }
                    if (rotation >= 360.0f)
                    {
                        rotation -= 360.0f;
                    }
                }

                if (AnswerLR == 2)
                {
                    // After a right-side hit, the left half turns 5 degrees per update from 0
                    // until it reaches 180, which takes 36 updates, or 1.8 s at 20 per second.
                    if(rotationL < 180.0f)
                    {
                        rotationL += 5.0f;
                    }
                }
                // Each half's view combines the shared yaw, that half's extra yaw and the stage
                // tilt and offset from Init.
                cam.leftView = Matrix.CreateRotationY(DegreeToRadian(rotation + rotationL)) * rotX_trans;

                if (AnswerLR == 1)
                {
                    // After a left-side hit, the right half turns from 180 to 360 in the same 36
                    // steps.
                    if (rotationR < 360.0f)
                    {
                        rotationR += 5.0f;
                    }
                }
                cam.rightView = Matrix.CreateRotationY(DegreeToRadian(rotation + rotationR)) * rotX_trans;

                // マウス座標の記録
                mouseX = mx;
                mouseY = my;


                //SE再生用
                if (mouseState.LeftButton == ButtonState.Pressed)
                {
                    // Only the first update of a press is handled, so holding the button fires one
                    // test and one cue.
                    if (leftFlg == false)
                    {
                        leftFlg = true;
                        // The stored position now equals this update's pointer; at 1280 wide, any
                        // x below 640 belongs to the left half.
                        if (mouseX < leftViewport.Width)
                        {
                            //レイ判定
                            farClp = leftViewport.Unproject(
                                new Vector3(mouseX, mouseY, cam.FarPlane),
                                cam.halfProjection,
                                cam.leftView,
                                Matrix.Identity);
                            // Viewport.Unproject subtracts the viewport's own origin, so window
                            // coordinates are passed as they are. The half projection and left
                            // view match what Draw uses for that side.
                            nearClp = leftViewport.Unproject(
                                new Vector3(mouseX, mouseY, cam.NearPlane),
                                cam.halfProjection,
                                cam.leftView,
                                Matrix.Identity);
                            Ray ray = new Ray(farClp, Vector3.Normalize(nearClp - farClp));

                            // Only the bounding sphere of the answer model's first mesh is the
                            // target, so the clickable area is that sphere.
                            BoundingSphere bsphere = AnswerL[stage].Meshes[0].BoundingSphere;
                            float? distance = ray.Intersects(bsphere);

                            if (distance != null)
                            {
                                // Every hit plays the cue, even when AnswerLR is already set; the
                                // state changes only from 0.
                                soundBank.GetCue("PINPON").Play();
                                //正解で左めくり+カメラが回る
                                if (AnswerLR == 0)
                                {
                                    AnswerLR = 1;
                                }
                            }
                            else
                            {
                                // A miss only plays a sound and leaves all state unchanged.
                                soundBank.GetCue("BUZZER").Play();
                            }
                        }
                        else
                        {
                            //レイ判定
                            farClp = rightViewport.Unproject(
                                new Vector3(mouseX, mouseY, cam.FarPlane),
                                cam.halfProjection,
                                cam.rightView,
                                Matrix.Identity);
                            // The right viewport's X of 640 is handled inside Unproject, so the
                            // same window coordinates work here.
                            nearClp = rightViewport.Unproject(
                                new Vector3(mouseX, mouseY, cam.NearPlane),
                                cam.halfProjection,
                                cam.rightView,
                                Matrix.Identity);
                            Ray ray = new Ray(farClp, Vector3.Normalize(nearClp - farClp));

                            BoundingSphere bsphere = AnswerR[stage].Meshes[0].BoundingSphere;
                            float? distance = ray.Intersects(bsphere);

                            if (distance != null)
                            {
                                soundBank.GetCue("PINPON").Play();
                                //正解で左めくり+カメラが回る
                                if (AnswerLR == 0)
                                {
                                    AnswerLR = 2;
                                }
                            }
                            else
                            {
                                soundBank.GetCue("BUZZER").Play();
                            }
                        }
                    }
                }
                else
                {
                    // Releasing the button rearms the next click.
                    leftFlg = false;
                }
            }


            base.Update(gameTime);
        }

        /// <summary>
        /// ゲームを描画するには、
        /// Direct3Dを使用したり、
        /// このメソッドを使用して最適な瞬間に行われる概念を持っています、
        /// </summary>
        /// <param name="gameTime"></param>
        protected override void Draw(GameTime gameTime)
        {
            // Draw reads the same stage as Update, so the view matrices it uses were built in the
            // preceding update.
            if (stage == 5)
            {
                graphics.GraphicsDevice.Clear(Color.Black);
                //viewportはセットしない

                graphics.GraphicsDevice.Viewport = titleViewport;

                // Transforming a -Z direction by the inverse view gives the camera's viewing
                // direction in world space, so both lights shine from the viewer onto the model as
                // it orbits.
                Vector3 lightDirection = Vector3.TransformNormal(new Vector3(0.0f, 0.0f, -8.0f),
                       Matrix.Invert(cam.titleView));
                lightDirection.Normalize();

                foreach (ModelMesh mesh in Title.Meshes)
                {
                    foreach (Effect currentEffect in mesh.Effects)
                    {
                        BasicEffect effect = (BasicEffect)currentEffect;
                        effect.EnableDefaultLighting();
                        effect.DirectionalLight0.Direction = lightDirection;
                        effect.DirectionalLight1.Direction = lightDirection;

                        // The model stays at the origin; all motion comes from the view matrix.
                        effect.World = Matrix.Identity;
                        effect.View = cam.titleView;
                        effect.Projection = cam.Projection;
                    }
                    mesh.Draw();
                }
            }
            else
            {
                graphics.GraphicsDevice.Clear(Color.Blue);
                graphics.GraphicsDevice.Viewport = leftViewport;
                //カメラのビュー行列、プロジェクション行列を送る
                //色塗る
                graphics.GraphicsDevice.Clear(Color.Blue);
                // Each half draws its own model with its own view but the same half projection.
                DrawScene(gameTime, BugL[stage], cam.leftView);

                graphics.GraphicsDevice.Viewport = rightViewport;
                DrawScene(gameTime, BugR[stage], cam.rightView);
            }
            base.Draw(gameTime);


        }
        #endregion

        #region utility メソッド
        /// <summary>
        /// Draws every mesh of a model at the origin with default lighting, the given view and
        /// cam.halfProjection; the cast requires each mesh effect to be a BasicEffect.
        /// </summary>
        protected void DrawScene(GameTime gameTime, Model model, Matrix view)
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect currentEffect in mesh.Effects)
                {
                    BasicEffect effect = (BasicEffect)currentEffect;
                    effect.EnableDefaultLighting();

                    effect.World = Matrix.Identity;
                    effect.View = view;
                    effect.Projection = cam.halfProjection;
                }
                mesh.Draw();
            }
        }

        /// <summary>
        /// Computes degree / 360 * 2π, so 180 becomes π and 90 becomes π/2.
        /// </summary>
        protected float DegreeToRadian(float degree)
        {
            return (float)(degree / 360 * Math.PI * 2);
        }

        #endregion
        #region クラス共通処理 その２
        protected override void LoadContent()
        {
            LoadGraphicsContent(true);
        }

        protected override void UnloadContent()
        {
            UnloadGraphicsContent(true);
        }

        /// <summary>
        /// 全てのゲームリソースの解放
        /// </summary>
        protected void UnloadGraphicsContent(bool unloadAllContent)
        {
            // Unloading the ContentManager releases every model it loaded.
            if (unloadAllContent)
            {
                content.Unload();
            }
        }


        /// <summary>
        /// 全てのコンテンツの読み込みと初期化
        /// </summary>
        protected void LoadGraphicsContent(bool loadAllContent)
        {
            if(loadAllContent)
            {
                // The cue names played in Update, PINPON and BUZZER, come from this sound bank.
                audioEngine = new AudioEngine(@"TestSound.xgs");
                waveBank = new WaveBank(audioEngine, @"TestWaveBank.xwb");
                soundBank = new SoundBank(audioEngine, @"TestSoundBank.xsb");


                Title = content.Load<Model>("BugTitle");

                // Index order must follow the title meshes shifted by one, because a title click
                // on mesh i sets stage i - 1 and these arrays are read with that stage.
                BugL = new Model[5];
                BugL[0] = content.Load<Model>("SnailL");
                BugL[1] = content.Load<Model>("BeetleL");
                BugL[2] = content.Load<Model>("ButterflyL");
                BugL[3] = content.Load<Model>("GrasshopperL");
                BugL[4] = content.Load<Model>("LadybugL");

                BugR = new Model[5];
                BugR[0] = content.Load<Model>("SnailR");
                BugR[1] = content.Load<Model>("BeetleR");
                BugR[2] = content.Load<Model>("ButterflyR");
                BugR[3] = content.Load<Model>("GrasshopperR");
                BugR[4] = content.Load<Model>("LadybugR");

                AnswerL = new Model[5];
                AnswerL[0] = content.Load<Model>("SnailAnswerL");
                AnswerL[1] = content.Load<Model>("BeetleAnswerL");
                // The butterfly and grasshopper stages load the same answer asset for both sides,
                // so the same target shape is tested on either half.
                AnswerL[2] = content.Load<Model>("ButterflyAnswer"); //当たり判定を大きくしたいので１匹げきっと多いよ☆
                AnswerL[3] = content.Load<Model>("GrasshopperAnswer");
                AnswerL[4] = content.Load<Model>("LadybugAnswerL");

                AnswerR = new Model[5];
                AnswerR[0] = content.Load<Model>("SnailAnswerR");
                AnswerR[1] = content.Load<Model>("BeetleAnswerR");
                AnswerR[2] = content.Load<Model>("ButterflyAnswer");
                AnswerR[3] = content.Load<Model>("GrasshopperAnswer");
                AnswerR[4] = content.Load<Model>("LadybugAnswerR");
            }
        }

        #endregion

    }
}
