/*
 * Keeps meta-progression in PlayerPrefs and drives the player ship, the salvage pickups and the
 * glow billboards during a run. Meta holds the salvage bank, best, run count and forge ranks;
 * TryBuy spends the bank, and ApplyForge turns ranks into stat bonuses on a PlayerController and a
 * death-retain fraction on the RunManager. While a run is live, PlayerController.Update runs
 * timers, movement, aim, fire and visuals in that order, so HandleFire uses the AimDir and
 * AimTarget set earlier in the same frame. LootOrb spawns register in RunManager.I.Orbs, wait out
 * a short guard time, then get pulled toward the player and credit AddOrbValue on contact.
 * GlowSprite quads copy the camera's rotation every frame and pulse their scale.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;

namespace Voidforged
{
    /// <summary>
    /// Static data for one forge upgrade; Costs is indexed by the current rank, so it needs at
    /// least MaxRank entries, as every entry in Meta.Defs has.
    /// </summary>
    public class ForgeDef
    {
        public ForgeId Id;
        public string Name;
        public string Desc;
        public string Glyph;
        public int MaxRank;
        public int[] Costs;
    }

    public static class Meta
    {
        /// <summary>
        /// Def scans this table linearly by Id.
        /// </summary>
        public static readonly ForgeDef[] Defs = new ForgeDef[]
        {
            new ForgeDef { Id=ForgeId.Hull, Name="HULL PLATING", Desc="+10 max hull", Glyph="HUL", MaxRank=5, Costs=new int[]{120,260,450,720,1050} },
            new ForgeDef { Id=ForgeId.Damage, Name="WEAPON CALIBRATION", Desc="+6% weapon damage", Glyph="DMG", MaxRank=5, Costs=new int[]{150,300,520,800,1150} },
            new ForgeDef { Id=ForgeId.Speed, Name="SERVO THRUSTERS", Desc="+4% move speed", Glyph="SPD", MaxRank=3, Costs=new int[]{180,380,650} },
            new ForgeDef { Id=ForgeId.Magnet, Name="TRACTOR ARRAY", Desc="+12% pickup radius", Glyph="MAG", MaxRank=3, Costs=new int[]{140,300,520} },
            new ForgeDef { Id=ForgeId.Dash, Name="PHASE CAPACITOR", Desc="-0.08s dash cooldown", Glyph="DSH", MaxRank=3, Costs=new int[]{200,420,700} },
            new ForgeDef { Id=ForgeId.Insurance, Name="SALVAGE INSURANCE", Desc="dying keeps 25% of haul", Glyph="INS", MaxRank=3, Costs=new int[]{300,700,1300} },
        };
        const string KTotal="vf_total", KBest="vf_best", KRuns="vf_runs";
        public static int Total { get => PlayerPrefs.GetInt(KTotal,0); set { PlayerPrefs.SetInt(KTotal,value); PlayerPrefs.Save(); } }
        public static int Best { get => PlayerPrefs.GetInt(KBest,0); set { PlayerPrefs.SetInt(KBest,value); PlayerPrefs.Save(); } }
        public static int Runs { get => PlayerPrefs.GetInt(KRuns,0); set { PlayerPrefs.SetInt(KRuns,value); PlayerPrefs.Save(); } }
        /// <summary>
        /// Ranks are stored under the enum's integer value, e.g. a ForgeId with value 2 uses
        /// "vf_forge_2", so renumbering ForgeId remaps saved ranks.
        /// </summary>
        static string Key(ForgeId id)=>"vf_forge_"+(int)id;
        /// <summary>
        /// An id missing from Defs falls back to the first entry, while Key still reads that id's
        /// own stored rank.
        /// </summary>
        public static ForgeDef Def(ForgeId id)
        {
            // The first match wins if an Id appears twice.
            for(int i=0;i<Defs.Length;i++) if(Defs[i].Id==id) return Defs[i];
            return Defs[0];
        }
        /// <summary>
        /// Clamping turns out-of-range stored values into valid ranks: 9 on a MaxRank 5 forge reads
        /// as 5, and -3 reads as 0.
        /// </summary>
        public static int Rank(ForgeId id)=>Mathf.Clamp(PlayerPrefs.GetInt(Key(id),0),0,Def(id).MaxRank);
        /// <summary>
        /// Returns -1 as a 'maxed' sign; otherwise the cost of the next rank, e.g. Hull at rank 2
        /// costs Costs[2] = 450.
        /// </summary>
        public static int NextCost(ForgeId id)
        {
            var d=Def(id); int r=Rank(id);
            if(r>=d.MaxRank) return -1;
            return d.Costs[r];
        }
        public static bool CanAfford(ForgeId id)
        {
            int c=NextCost(id);
            // The c>=0 check makes a maxed forge never affordable.
            return c>=0 && Total>=c;
        }
        /// <summary>
        /// Repeats NextCost's checks and, on success, saves the new bank and the new rank
        /// separately. Example: Total 500 and Damage at rank 1 costs 300, leaving 200 and rank 2.
        /// </summary>
        public static bool TryBuy(ForgeId id)
        {
            var d=Def(id); int r=Rank(id);
            if(r>=d.MaxRank) return false;
            int c=d.Costs[r];
            if(Total<c) return false;
            // The Total setter saves at once, before the rank is written.
            Total-=c;
            PlayerPrefs.SetInt(Key(id),r+1);
            PlayerPrefs.Save();
            return true;
        }
        /// <summary>
        /// Scales the player's current values instead of fixed bases, so applying it twice to the
        /// same player compounds every bonus. Example: Damage rank 3 gives 12 × 1.18 = 14.16, and
        /// Dash rank 3 turns 1.2 into 0.96.
        /// </summary>
        public static void ApplyForge(PlayerController p, RunManager rm)
        {
            if(p==null) return;
            int r;
            // Hull refills Hp to the new maximum as well as raising it.
            r=Rank(ForgeId.Hull);       if(r>0){ p.MaxHp+=10f*r; p.Hp=p.MaxHp; }
            r=Rank(ForgeId.Damage);     if(r>0) p.Damage*=1f+0.06f*r;
            r=Rank(ForgeId.Speed);      if(r>0) p.MoveSpeed*=1f+0.04f*r;
            r=Rank(ForgeId.Magnet);     if(r>0) p.PickupRadius*=1f+0.12f*r;
            // The dash cooldown never drops below 0.35s, the same floor ApplyUpgrade uses.
            r=Rank(ForgeId.Dash);       if(r>0) p.DashCooldown=Mathf.Max(0.35f,p.DashCooldown-0.08f*r);
            // Written even at rank 0, so DeathRetain ends up 0 without insurance; rank 2 gives
            // 0.5.
            if(rm!=null) rm.DeathRetain=0.25f*Rank(ForgeId.Insurance);
        }
    }

    /// <summary>
    /// Salvage pickup that bobs, homes in on the player inside the pickup radius and is consumed on
    /// contact.
    /// </summary>
    public class LootOrb : MonoBehaviour
    {
        public float value=1f;
        /// <summary>
        /// _bob is the bobbing angle (time × 5), _phase a random offset so orbs don't bob together,
        /// and _guard a countdown that blocks both pull and pickup.
        /// </summary>
        float _bob,_phase,_guard;
        Transform _body;

        /// <summary>
        /// Builds a root object with a tilted cube shard and a pulsing amber glow, then registers
        /// the orb with the run when one exists.
        /// </summary>
        public static LootOrb Create(Vector3 pos,float value,Transform parent)
        {
            var go=new GameObject("Salvage");
            go.transform.SetParent(parent,true);
            // Only x and z come from pos; the height starts at the 0.65 base that Update bobs
            // around.
            go.transform.position=new Vector3(pos.x,0.65f,pos.z);
            var body=GameObject.CreatePrimitive(PrimitiveType.Cube); body.name="Shard";
            GameBootstrap.KillCollider(body);
            body.transform.SetParent(go.transform,false);
            body.transform.localScale=new Vector3(0.24f,0.34f,0.24f);
            body.transform.localRotation=Quaternion.Euler(35,45,12);
            var r=body.GetComponent<MeshRenderer>();
            r.sharedMaterial=GameBootstrap.I.MatLoot; r.shadowCastingMode=ShadowCastingMode.Off;
            var g=GlowSprite.Attach(go.transform,Vector3.zero,new Color(1f,0.8f,0.34f),1.5f,0.75f);
            g.pulseAmount=0.16f; g.pulseSpeed=4.5f;
            var orb=go.AddComponent<LootOrb>();
            orb.value=value;
            // 6.283 is about 2π, so offsets cover a full sine period.
            orb._phase=UnityEngine.Random.value*6.283f;
            // For the first 0.22s a fresh orb cannot be pulled or collected.
            orb._guard=0.22f;
            orb._body=body.transform;
            if(RunManager.I!=null) RunManager.I.Orbs.Add(orb);
            return orb;
        }

        void Update()
        {
            float dt=Time.deltaTime;
            _bob+=dt*5f; _guard-=dt;
            var p=PlayerController.I;
            // Resting height bobs between 0.53 and 0.77.
            float target=0.65f+Mathf.Sin(_bob+_phase)*0.12f;
            if(_body!=null) _body.Rotate(0,190*dt,0,Space.Self);
            if(p!=null)
            {
                Vector3 to=p.transform.position-transform.position; to.y=0;
                float dist=to.magnitude;
                // The dist floor avoids dividing by a near-zero distance when normalizing.
                if(dist<p.PickupRadius && _guard<=0f && dist>0.001f)
                {
                    // Pull speed rises as the orb closes in: with radius 4.5 and dist 2.5, speed
                    // is 14 + 2 × 5 = 24 units/s.
                    float pull=14f+(p.PickupRadius-dist)*5f;
                    transform.position+=to/dist*pull*dt;
                    // While pulled, the height eases 25% of the way toward 0.95 each frame, so the
                    // rise depends on frame rate.
                    target=Mathf.Lerp(transform.position.y,0.95f,0.25f);
                }
                // This check does not depend on PickupRadius, so contact within 0.85 collects the
                // orb even with a very small radius.
                if(dist<0.85f && _guard<=0f)
                {
                    if(RunManager.I!=null) RunManager.I.AddOrbValue(value);
                    SoundManager.PlayPickup();
                    Destroy(gameObject);
                    // Returning skips the height write on a destroyed object.
                    return;
                }
            }
            // Only y is overwritten, so the horizontal pull applied above is kept.
            transform.position=new Vector3(transform.position.x,target,transform.position.z);
        }
    }

    /// <summary>
    /// Camera-facing glow quad whose scale pulses around the size given to Attach.
    /// </summary>
    public class GlowSprite : MonoBehaviour
    {
        public float baseSize=1f;
        public float pulseAmount=0.12f;
        public float pulseSpeed=3.2f;
        public float intensity=1f;
        /// <summary>
        /// Pulsing scales from this captured size, not from baseSize.
        /// </summary>
        Vector3 _size;
        float _phase;
        /// <summary>
        /// One cached camera shared by all glows, looked up again only while it is null.
        /// </summary>
        static Camera _cam;

        /// <summary>
        /// Creates the quad as a child of parent with a glow material for the color and intensity,
        /// and a random pulse phase.
        /// </summary>
        public static GlowSprite Attach(Transform parent,Vector3 localPos,Color color,float size,float intensity)
        {
            var go=GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name="Glow";
            GameBootstrap.KillCollider(go);
            go.transform.SetParent(parent,false);
            go.transform.localPosition=localPos;
            go.transform.localRotation=Quaternion.identity;
            go.transform.localScale=Vector3.one*size;
            var r=go.GetComponent<MeshRenderer>();
            r.sharedMaterial=GameBootstrap.I.GlowMaterial(color,intensity);
            r.shadowCastingMode=ShadowCastingMode.Off;
            r.receiveShadows=false;
            var gs=go.AddComponent<GlowSprite>();
            gs.baseSize=size; gs.intensity=intensity;
            gs._size=Vector3.one*size;
            gs._phase=UnityEngine.Random.value*6.283f;
            return gs;
        }

        /// <summary>
        /// Runs in LateUpdate so the facing uses the camera rotation after this frame's movement.
        /// </summary>
        void LateUpdate()
        {
            if(_cam==null) _cam=GameBootstrap.I!=null?GameBootstrap.I.Cam:Camera.main;
            if(_cam!=null) transform.rotation=_cam.transform.rotation;
            // A pulseAmount of zero leaves the scale as set, so a glow can be made static.
            if(pulseAmount>0.0001f)
            {
                // Uses unscaled time, so glows keep pulsing while timeScale is 0. With pulseAmount
                // 0.16 the scale swings between 0.84 and 1.16 of _size.
                float s=1f+Mathf.Sin(Time.unscaledTime*pulseSpeed+_phase)*pulseAmount;
                transform.localScale=_size*s;
            }
        }
    }

    /// <summary>
    /// The player ship: keyboard movement with a dash, mouse or automatic aim with a soft lock,
    /// auto-fire, and run-time stat upgrades.
    /// </summary>
    public class PlayerController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if several players exist, the last one to wake is the one used.
        /// </summary>
        public static PlayerController I;

        public float MaxHp=100f;
        public float Hp=100f;

        public float Damage=12f;
        public float FireRate=2.4f;
        public int Projectiles=1;
        public float ProjSpeed=24f;
        public float Range=20f;

        public float MoveSpeed=7f;
        public float PickupRadius=4.5f;
        public float DashCooldown=1.2f;

        /// <summary>
        /// Run upgrades; each starts neutral and is raised only by ApplyUpgrade.
        /// </summary>
        public int Pierce=0;
        public int ChainTargets=0;
        public float ChainMult=0.45f;
        public float CritChance=0f;
        public float CritMult=2.4f;
        public float ExplodeRadius=0f;
        public float ExplodeDamage=0f;
        public float LifestealPerKill=0f;
        /// <summary>
        /// Extra fire rate scaled by the fraction of hull missing (see HandleFire).
        /// </summary>
        public float OverclockBonus=0f;
        public bool HasDrone=false;

        public Vector3 AimDir=Vector3.forward;
        public Enemy AimTarget;
        public Vector3 ReticlePoint;
        public bool MouseAim;
        public float AimAssistDegrees=12f;
        Transform _reticle;
        Material _retCyan, _retAmber;

        /// <summary>
        /// Public copy of the dash cooldown, never negative, updated in TickTimers.
        /// </summary>
        public float DashCooldownRemaining;

        float _dashTimer, _dashCdTimer;
        float _iframe;
        float _hurtPulse;
        Vector3 _dashDir;
        const float DashDuration=0.16f;
        const float DashSpeed=27f;
        /// <summary>
        /// The invulnerability window (0.26s) outlasts the dash itself (0.16s).
        /// </summary>
        const float DashIFrames=0.26f;

        float _fireTimer;
        Vector3 _baseScale=Vector3.one;

        public bool IsDashing=>_dashTimer>0f;
        public bool IsInvulnerable=>_dashTimer>0f || _iframe>0f;

        /// <summary>
        /// MaxHp is forced to 100 here, replacing any value set in the inspector.
        /// </summary>
        void Awake()
        {
            I=this;
            MaxHp=100f; Hp=MaxHp;
            _baseScale=transform.localScale;
        }

        void Update()
        {
            bool live=RunManager.I!=null && RunManager.I.IsRunning;
            // Outside a live run nothing ticks, and the reticle is hidden.
            if(!live)
            {
                if(_reticle!=null && _reticle.gameObject.activeSelf) _reticle.gameObject.SetActive(false);
                return;
            }
            if(_reticle!=null && !_reticle.gameObject.activeSelf) _reticle.gameObject.SetActive(true);
            float dt=Time.deltaTime;
            TickTimers(dt);
            HandleMovement(dt);
            UpdateAim(dt);
            HandleFire(dt);
            Visuals(dt);
        }

        void OnDestroy()
        {
            if(_reticle!=null) Destroy(_reticle.gameObject);
            if(_retCyan!=null) Destroy(_retCyan);
            if(_retAmber!=null) Destroy(_retAmber);
        }

        void TickTimers(float dt)
        {
            if(_dashTimer>0f) _dashTimer-=dt;
            if(_iframe>0f) _iframe-=dt;
            // Hurt pulse falls from 1 to 0 in about 0.31s; it can go slightly negative, which
            // Visuals clamps.
            if(_hurtPulse>0f) _hurtPulse-=dt*3.2f;
            if(_dashCdTimer>0f) _dashCdTimer-=dt;
            DashCooldownRemaining=Mathf.Max(0f,_dashCdTimer);
        }

        void HandleMovement(float dt)
        {
            Vector3 input=Vector3.zero;
            if(Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) input.z+=1;
            if(Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) input.z-=1;
            if(Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) input.x-=1;
            if(Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) input.x+=1;
            // Only diagonals are normalized, so moving diagonally is not about 1.41 times faster.
            if(input.sqrMagnitude>1f) input.Normalize();

            // A dash starts only once its cooldown has run out, and grants iframes along with it.
            if((Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.LeftShift)) && _dashCdTimer<=0f)
            {
                // With no input the dash goes along the current facing.
                _dashDir=input.sqrMagnitude>0.01f ? input.normalized : transform.forward;
                _dashTimer=DashDuration; _dashCdTimer=DashCooldown;
                _iframe=DashIFrames;
                Fx.Burst(transform.position-_dashDir*0.4f,new Color(0.4f,0.9f,1f),9,7f,0.7f,0.32f,2f);
                Fx.Flash(transform.position,new Color(0.45f,0.95f,1f),3.2f,0.2f,2.4f);
            }

            Vector3 step;
            // During a dash input is ignored; a full dash covers 27 × 0.16 = 4.32 units.
            if(_dashTimer>0f) step=_dashDir*DashSpeed*dt;
            else step=input*MoveSpeed*dt;

            Vector3 target=transform.position+step;
            var grid=GameBootstrap.Arena;
            // With an arena, its Move call decides the final position from the step; otherwise the
            // ship is clamped to a ±32.8 square.
            if(grid!=null) target=grid.Move(transform.position,step,0.55f);
            else
            {
                float R=32.8f;
                target.x=Mathf.Clamp(target.x,-R,R);
                target.z=Mathf.Clamp(target.z,-R,R);
            }
            target.y=0.95f;
            transform.position=target;
        }

        /// <summary>
        /// Aim order: the mouse point on the ground when auto-aim is off, then the nearest enemy
        /// within Range, otherwise the previous AimDir.
        /// </summary>
        void UpdateAim(float dt)
        {
            EnsureReticle();
            Vector3 dir=AimDir;
            Vector3 aimPoint=transform.position+AimDir*8f;
            bool mouse=false;

            var cam=GameBootstrap.I!=null?GameBootstrap.I.Cam:Camera.main;
            if(cam!=null && !RunManager.AutoAim)
            {
                Ray ray=cam.ScreenPointToRay(Input.mousePosition);
                // The aim plane sits at the ship's fixed height 0.95.
                Plane ground=new Plane(Vector3.up,new Vector3(0,0.95f,0));
                if(ground.Raycast(ray,out float dist))
                {
                    Vector3 p=ray.GetPoint(dist);
                    Vector3 d=p-transform.position; d.y=0;
                    // 0.36 is 0.6²: a cursor within 0.6 units of the ship is ignored to avoid
                    // jitter.
                    if(d.sqrMagnitude>0.36f)
                    {
                        dir=d.normalized;
                        aimPoint=p;
                        mouse=true;
                    }
                }
            }
            if(!mouse)
            {
                var near=NearestEnemy(Range);
                if(near!=null)
                {
                    Vector3 d=near.transform.position-transform.position; d.y=0;
                    if(d.sqrMagnitude>0.0001f){dir=d.normalized; aimPoint=near.transform.position;}
                }
            }
            MouseAim=mouse;
            AimDir=dir;
            AimTarget=SoftLock(dir);

            if(dir.sqrMagnitude>0.0001f)
            {
                Quaternion look=Quaternion.LookRotation(dir);
                // Exponential smoothing that doesn't depend on frame rate; at 60 fps it closes
                // about 26% of the gap each frame.
                transform.rotation=Quaternion.Slerp(transform.rotation,look,1f-Mathf.Exp(-18f*dt));
            }

            // The reticle snaps to a locked enemy, otherwise to the aim point, just above the
            // floor.
            Vector3 ret=AimTarget!=null ? AimTarget.transform.position : aimPoint;
            ret.y=0.07f;
            ReticlePoint=ret;
            if(_reticle!=null)
            {
                _reticle.position=ret;
                // A lock widens the ring by 25%, plus a ±4% breathing motion.
                float w=(AimTarget!=null ? 1.25f : 1f) * (0.96f + Mathf.Sin(Time.unscaledTime*4f)*0.04f);
                _reticle.localScale=new Vector3(w,1f,w);
                var rr=_reticle.GetComponent<MeshRenderer>();
                if(rr!=null && _retCyan!=null)
                    rr.sharedMaterial = AimTarget!=null ? _retAmber : _retCyan;
            }
        }

        /// <summary>
        /// Picks the enemy inside a cone of AimAssistDegrees and within 1.3 × Range, favoring
        /// alignment over distance. Example with Range 20: dead ahead at 20 scores 3 − 1 = 2, while
        /// dot 0.98 at 5 scores 2.94 − 0.25 = 2.69 and wins.
        /// </summary>
        Enemy SoftLock(Vector3 dir)
        {
            var enemies=RunManager.I!=null?RunManager.I.Enemies:null;
            if(enemies==null) return null;
            float cosLimit=Mathf.Cos(AimAssistDegrees*Mathf.Deg2Rad);
            Enemy best=null; float bestScore=float.NegativeInfinity;
            for(int i=0;i<enemies.Count;i++)
            {
                Enemy e=enemies[i];
                // Dead enemies are skipped here.
                if(e==null || e.hp<=0f) continue;
                Vector3 to=e.transform.position-transform.position; to.y=0;
                float d=to.magnitude;
                if(d<0.05f || d>Range*1.3f) continue;
                float dot=Vector3.Dot(dir,to/d);
                if(dot<cosLimit) continue;
                float score=dot*3f-d/Mathf.Max(1f,Range);
                if(score>bestScore){bestScore=score;best=e;}
            }
            return best;
        }

        /// <summary>
        /// The timer stays at or below zero while no target is near, so the first shot goes out as
        /// soon as one appears.
        /// </summary>
        void HandleFire(float dt)
        {
            _fireTimer-=dt;
            if(_fireTimer>0f) return;
            if(AimTarget==null && NearestEnemy(Range*1.6f)==null) return;

            // A locked target overrides AimDir so shots aim straight at it.
            Vector3 dir=AimDir;
            if(AimTarget!=null)
            {
                Vector3 d=AimTarget.transform.position-transform.position; d.y=0;
                if(d.sqrMagnitude>0.0001f) dir=d.normalized;
            }

            Fire(dir);

            // Example: FireRate 2.4, OverclockBonus 0.9 and Hp 25/100 give overclock 0.75, rate
            // 4.02 and about 0.25s between volleys; the 0.25 rate floor caps the interval at 4s.
            float overclock=1f-Mathf.Clamp01(Hp/Mathf.Max(1f,MaxHp));
            float rate=FireRate*(1f+overclock*OverclockBonus);
            _fireTimer=1f/Mathf.Max(0.25f,rate);
        }

        /// <summary>
        /// Builds the ring reticle once, on the first aim update after GameBootstrap.I exists.
        /// </summary>
        void EnsureReticle()
        {
            if(_reticle!=null || GameBootstrap.I==null) return;
            var go=new GameObject("AimReticle");
            var mf=go.AddComponent<MeshFilter>();
            mf.sharedMesh=VfMesh.Ring(28,0.72f,1f);
            var mr=go.AddComponent<MeshRenderer>();
            // Independent instances so destroying the reticle never affects shared assets.
            _retCyan=GameBootstrap.MakeMat(new Color(0.35f,0.95f,1f),1.7f,0f,0.2f);
            _retAmber=GameBootstrap.MakeMat(new Color(1f,0.62f,0.15f),2.1f,0f,0.2f);
            mr.sharedMaterial=_retCyan;
            mr.shadowCastingMode=ShadowCastingMode.Off;
            mr.receiveShadows=false;
            go.transform.position=new Vector3(0f,0.07f,3f);
            go.transform.localScale=new Vector3(1.5f,1f,1.5f);
            _reticle=go.transform;
        }

        /// <summary>
        /// Fans up to 9 bolts 9° apart around dir: 3 bolts go at −9°, 0°, 9°, and 4 at ±4.5° and
        /// ±13.5°.
        /// </summary>
        void Fire(Vector3 dir)
        {
            int n=Mathf.Clamp(Projectiles,1,9);
            for(int i=0;i<n;i++)
            {
                float spread=n==1 ? 0f : (i-(n-1)*0.5f)*9f;
                Vector3 d=Quaternion.Euler(0f,spread,0f)*dir;
                Vector3 spawn=transform.position+d*0.95f+Vector3.up*0.12f;
                // The argument after Damage is 0.55 plus the time to cover Range at ProjSpeed,
                // e.g. 0.55 + 20/24 ≈ 1.38.
                Projectile.Spawn(spawn,d,ProjSpeed,Damage,0.55f+Range/Mathf.Max(1f,ProjSpeed),Pierce,0.3f);
            }
            Fx.Flash(transform.position+dir*1.0f+Vector3.up*0.12f,new Color(0.55f,0.95f,1f),1.5f,0.09f,2.2f);
            GameBootstrap.I.Shake(0.035f);
            SoundManager.PlayShoot();
        }

        /// <summary>
        /// Compares squared horizontal distances; an enemy exactly at range is excluded, dead but
        /// non-null enemies count, and RunManager.I must be non-null.
        /// </summary>
        public Enemy NearestEnemy(float range)
        {
            Enemy best=null;
            float bestSq=range*range;
            var list=RunManager.I.Enemies;
            for(int i=0;i<list.Count;i++)
            {
                var e=list[i];
                if(e==null) continue;
                Vector3 to=e.transform.position-transform.position; to.y=0;
                float d=to.sqrMagnitude;
                if(d<bestSq){bestSq=d;best=e;}
            }
            return best;
        }

        public void TakeDamage(float amount)
        {
            // God mode refills the hull instead of taking damage.
            if(RunManager.GodMode){ Hp=MaxHp; return; }
            // Hits are ignored while dashing or in iframes, and outside a live run.
            if(IsInvulnerable || RunManager.I==null || !RunManager.I.IsRunning) return;
            Hp-=amount;
            _hurtPulse=1f;
            GameBootstrap.I.Shake(0.22f);
            SoundManager.PlayDamage();
            if(Hp<=0f)
            {
                // Hp is clamped to 0 before OnDeath is called.
                Hp=0f;
                RunManager.I.OnDeath();
            }
        }

        public void Heal(float amount)
        {
            Hp=Mathf.Min(MaxHp,Hp+amount);
        }

        /// <summary>
        /// Resets only health, timers and transform; upgraded stats carry over. It also gives 0.6s
        /// of spawn invulnerability and restores the scale from the hurt squash.
        /// </summary>
        public void ResetForRun()
        {
            Hp=MaxHp;
            _fireTimer=0f;
            _dashTimer=0f;
            _dashCdTimer=0f;
            _iframe=0.6f;
            _hurtPulse=0f;
            transform.position=new Vector3(0f,0.95f,0f);
            transform.rotation=Quaternion.identity;
            transform.localScale=_baseScale;
        }

        /// <summary>
        /// The label falls back to the enum name for ids without a case. Multiplicative upgrades
        /// stack: two Damage picks give 1.69×.
        /// </summary>
        public void ApplyUpgrade(UpgradeId id,out string label)
        {
            label=id.ToString();
            switch(id)
            {
                case UpgradeId.Damage:
                    Damage*=1.30f; label="DAMAGE +30%"; break;
                case UpgradeId.FireRate:
                    FireRate*=1.22f; label="FIRE RATE +22%"; break;
                case UpgradeId.ExtraProjectile:
                    Projectiles=Mathf.Min(9,Projectiles+1); label="+1 PROJECTILE"; break;
                case UpgradeId.MoveSpeed:
                    MoveSpeed*=1.12f; label="SPEED +12%"; break;
                case UpgradeId.PickupRadius:
                    PickupRadius*=1.40f; label="PICKUP +40%"; break;
                case UpgradeId.MaxHealth:
                    MaxHp+=25f; Hp=MaxHp; label="+25 HULL, REPAIRED"; break;
                case UpgradeId.Pierce:
                    Pierce+=1; label="+1 PIERCE"; break;
                case UpgradeId.ProjSpeed:
                    ProjSpeed*=1.18f; Range*=1.12f; label="BOLT VELOCITY +18%"; break;
                case UpgradeId.DashCooldown:
                    // Uses the same 0.35s floor as ApplyForge.
                    DashCooldown=Mathf.Max(0.35f,DashCooldown*0.78f); label="DASH CD -22%"; break;
                case UpgradeId.Magnetism:
                    if(RunManager.I!=null) RunManager.I.SalvageMultiplier*=1.18f;
                    label="SALVAGE VALUE +18%"; break;
                case UpgradeId.CritMatrix:
                    // Five picks reach 0.75; the sixth is capped at 0.85.
                    CritChance=Mathf.Min(0.85f,CritChance+0.15f); label="CRIT MATRIX +15%"; break;
                case UpgradeId.Overclock:
                    OverclockBonus+=0.9f; label="OVERCLOCK ARMED"; break;
                case UpgradeId.ExplosiveRounds:
                    // The first pick sets 2.6 radius and 9 damage (the floors beat 0.9 and 7); the
                    // second gives 3.5 and 16.
                    ExplodeRadius=Mathf.Max(2.6f,ExplodeRadius+0.9f);
                    ExplodeDamage=Mathf.Max(9f,ExplodeDamage+7f);
                    label="EXPLOSIVE ROUNDS"; break;
                case UpgradeId.ChainLightning:
                    ChainTargets+=3; ChainMult+=0.10f; label="CHAIN LIGHTNING x3"; break;
                case UpgradeId.VampiricPlating:
                    LifestealPerKill+=1.10f; label="VAMPIRIC PLATING"; break;
                case UpgradeId.OrbitalSentry:
                    // Only the first pick spawns a drone; later picks only set the label.
                    if(!HasDrone){HasDrone=true;Drone.Spawn();}
                    label="ORBITAL SENTRY ONLINE"; break;
            }
        }

        /// <summary>
        /// Squashes and stretches with the hurt pulse: at pulse 1, x and z grow by 16% and y
        /// shrinks to 0.84. A child named Core, looked up each frame, pulses by ±9%.
        /// </summary>
        void Visuals(float dt)
        {
            float pulse=Mathf.Max(0f,_hurtPulse);
            float s=1f+pulse*0.16f;
            transform.localScale=new Vector3(_baseScale.x*s,_baseScale.y*(2f-s),_baseScale.z*s);
            var core=transform.Find("Core");
            if(core!=null)
            {
                float c=1f+Mathf.Sin(Time.unscaledTime*5.5f)*0.09f;
                core.localScale=new Vector3(0.34f,0.34f,0.34f)*c;
            }
        }
    }
}
