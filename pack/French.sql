DELETE FROM SignupTemplates WHERE Language = 'French';
INSERT INTO SignupTemplates (Language, TemplateName, Subject, Body) VALUES ('French', 'NewAccount', 'Bienvenue', 'Votre compte est prêt.');
GO
INSERT INTO SignupTemplates (Language, TemplateName, Subject, Body) VALUES ('French', 'NewDomain', 'Nouveau domaine', 'Votre domaine est actif.');
GO
