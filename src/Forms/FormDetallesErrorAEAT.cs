/*
 * Shows a read-only window for one billing record whose submission to the AEAT failed. A header
 * shows the invoice data, and three tabs hold the error message, the AEAT response XML and the XML
 * that was sent. A button copies the error text to the clipboard. The constructor stores the
 * record before building the layout, because every control reads it.
 */
using POS_Sistema.Helpers;
using POS_Sistema.Models;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace POS_Sistema.Forms
{
    public class FormDetallesErrorAEAT : Form
    {
        private readonly RegistroFacturacion _registro;

        public FormDetallesErrorAEAT(RegistroFacturacion registro)
        {
            _registro = registro;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = TituloHelper.ObtenerTitulo($"Error Factura {_registro.SerieFactura}-{_registro.NumeroFactura}");
            this.Size = new Size(800, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = false;
            this.MaximizeBox = true;
            this.BackColor = Color.White;

            // Panel de Error
            Panel panelError = new Panel
            {
                Dock = DockStyle.Top,
                Height = 150,
                BackColor = Color.FromArgb(248, 215, 218),
                Padding = new Padding(20)
            };

            Label lblTituloError = new Label
            {
                Text = "❌ ERROR DE ENVÍO A LA AEAT",
                Location = new Point(20, 10),
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(114, 28, 36),
                AutoSize = true
            };
            panelError.Controls.Add(lblTituloError);

            Label lblFactura = new Label
            {
                Text = $"Factura: {_registro.SerieFactura}-{_registro.NumeroFactura}",
                Location = new Point(20, 45),
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                AutoSize = true
            };
            panelError.Controls.Add(lblFactura);

            Label lblFecha = new Label
            {
                Text = $"Fecha expedición: {_registro.FechaExpedicion:dd/MM/yyyy HH:mm}",
                Location = new Point(20, 70),
                Font = new Font("Segoe UI", 10F),
                AutoSize = true
            };
            panelError.Controls.Add(lblFecha);

            Label lblImporte = new Label
            {
                Text = $"Importe: {_registro.ImporteTotal:N2} €",
                Location = new Point(300, 70),
                Font = new Font("Segoe UI", 10F),
                AutoSize = true
            };
            panelError.Controls.Add(lblImporte);

            Label lblNIF = new Label
            {
                Text = $"NIF Cliente: {(string.IsNullOrEmpty(_registro.NifDestinatario) ? "Sin identificar" : _registro.NifDestinatario)}",
                Location = new Point(20, 95),
                Font = new Font("Segoe UI", 10F),
                AutoSize = true
            };
            panelError.Controls.Add(lblNIF);

            Label lblHuella = new Label
            {
                Text = $"Huella: {(_registro.Huella?.Length > 40 ? _registro.Huella.Substring(0, 40) + "..." : _registro.Huella)}",
                Location = new Point(20, 120),
                Font = new Font("Consolas", 9F),
                AutoSize = true
            };
            panelError.Controls.Add(lblHuella);

            // Panel inferior con botones
            Panel panelBotones = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                BackColor = Color.FromArgb(240, 240, 245),
                Padding = new Padding(20)
            };

            Button btnCopiar = new Button
            {
                Text = "📋 Copiar Error",
                Location = new Point(20, 10),
                Size = new Size(150, 40),
                BackColor = Color.FromArgb(52, 152, 219),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold)
            };
            btnCopiar.FlatAppearance.BorderSize = 0;
            btnCopiar.Click += (s, e) =>
            {
                Clipboard.SetText($"Factura: {_registro.SerieFactura}-{_registro.NumeroFactura}\n" +
                                $"Fecha: {_registro.FechaExpedicion:dd/MM/yyyy HH:mm}\n" +
                                $"Error: {_registro.MensajeError}\n\n" +
                                $"Respuesta AEAT:\n{_registro.XmlRespuestaAEAT}");
                MessageBox.Show("Error copiado al portapapeles.", "Copiado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            panelBotones.Controls.Add(btnCopiar);

            Button btnCerrar = new Button
            {
                Text = "Cerrar",
                Location = new Point(650, 10),
                Size = new Size(100, 40),
                BackColor = Color.FromArgb(149, 165, 166),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10F)
            };
            btnCerrar.FlatAppearance.BorderSize = 0;
            btnCerrar.Click += (s, e) => this.Close();
            panelBotones.Controls.Add(btnCerrar);

            // Panel principal con TabControl
            TabControl tabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10F)
            };

            // Tab 1: Mensaje de Error
            TabPage tabError = new TabPage("💬 Mensaje de Error");
            TextBox txtError = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                ReadOnly = true,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.FromArgb(255, 100, 100),
                Font = new Font("Consolas", 11F),
                Text = string.IsNullOrEmpty(_registro.MensajeError) ? "Sin mensaje de error registrado." : _registro.MensajeError
            };
            tabError.Controls.Add(txtError);
            tabControl.TabPages.Add(tabError);

            // Tab 2: Respuesta AEAT
            TabPage tabRespuesta = new TabPage("📄 Respuesta AEAT (XML)");
            TextBox txtRespuesta = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                ReadOnly = true,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.FromArgb(150, 200, 255),
                Font = new Font("Consolas", 10F),
                Text = FormatXml(string.IsNullOrEmpty(_registro.XmlRespuestaAEAT) ? "Sin respuesta XML registrada." : _registro.XmlRespuestaAEAT)
            };
            tabRespuesta.Controls.Add(txtRespuesta);
            tabControl.TabPages.Add(tabRespuesta);

            // Tab 3: XML Enviado
            TabPage tabXmlEnviado = new TabPage("📤 XML Enviado");
            TextBox txtXmlEnviado = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                ReadOnly = true,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.FromArgb(150, 255, 150),
                Font = new Font("Consolas", 10F),
                Text = FormatXml(string.IsNullOrEmpty(_registro.XmlGenerado) ? "Sin XML de envío registrado." : _registro.XmlGenerado)
            };
            tabXmlEnviado.Controls.Add(txtXmlEnviado);
            tabControl.TabPages.Add(tabXmlEnviado);

            this.Controls.Add(tabControl);
            this.Controls.Add(panelBotones);
            this.Controls.Add(panelError);
        }

        /// <summary>
        /// Formatea el XML para mejor legibilidad
        /// </summary>
        private string FormatXml(string xml)
        {
            try
            {
                // Text that does not start with '<', such as the placeholder messages, is returned
                // unchanged. Any parse failure also falls back to the original text.
                if (string.IsNullOrWhiteSpace(xml) || !xml.TrimStart().StartsWith("<"))
                {
                    return xml;
                }

                var doc = new XmlDocument();
                doc.LoadXml(xml);

                using (var stringWriter = new StringWriter())
                using (var xmlTextWriter = new XmlTextWriter(stringWriter))
                {
                    xmlTextWriter.Formatting = Formatting.Indented;
                    xmlTextWriter.Indentation = 2;
                    doc.WriteTo(xmlTextWriter);
                    return stringWriter.ToString();
                }
            }
            catch
            {
                // Si no se puede formatear, devolver el texto original
                return xml;
            }
        }
    }
}
