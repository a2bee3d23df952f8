using Teigha.Geometry;

namespace EvleTec
{
    /// <summary>
    /// Moves a block reference with the cursor until a point is picked.
    /// </summary>
    public class BlockMovingJig : Bricscad.EditorInput.EntityJig
    {
        private readonly string m_Message;
        private Point3d m_Position;

        private BlockMovingJig(Teigha.DatabaseServices.BlockReference blockRef, string message) : base(blockRef)
        {
            m_Message = message;
            m_Position = blockRef.Position;
        }

        protected override Bricscad.EditorInput.SamplerStatus Sampler(Bricscad.EditorInput.JigPrompts prompts)
        {
            Bricscad.EditorInput.PromptPointResult ppr = prompts.AcquirePoint(new Bricscad.EditorInput.JigPromptPointOptions(m_Message));
            if (ppr.Status != Bricscad.EditorInput.PromptStatus.OK)
            {
                return Bricscad.EditorInput.SamplerStatus.Cancel;
            }
            if (ppr.Value.DistanceTo(m_Position) < 1e-10)
            {
                return Bricscad.EditorInput.SamplerStatus.NoChange;
            }
            m_Position = ppr.Value;
            return Bricscad.EditorInput.SamplerStatus.OK;
        }

        protected override bool Update()
        {
            ((Teigha.DatabaseServices.BlockReference)Entity).Position = m_Position;
            return true;
        }

        /// <summary>
        /// Drags the block reference on the active document's editor; true where a point was
        /// picked, false on Enter or a cancel.
        /// </summary>
        public static bool Jig(Teigha.DatabaseServices.BlockReference blockRef, string message)
        {
            Bricscad.EditorInput.Editor ed = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            Bricscad.EditorInput.PromptResult pr = ed.Drag(new BlockMovingJig(blockRef, message));
            return pr.Status == Bricscad.EditorInput.PromptStatus.OK;
        }
    }
}
